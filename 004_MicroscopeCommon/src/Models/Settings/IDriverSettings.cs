/*
 * Settings that name the type of a driver.
 */
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings;

public interface IDriverSettings : ISettings
{
  string DriverType { get; }
}
