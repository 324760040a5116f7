/*
 * Settings that give a component its label and type string.
 */
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings;

public interface IComponentSettings : ISettings
{
  string ComponentLabel { get; }

  string ComponentType { get; }
}
