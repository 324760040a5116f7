/*
 * Settings base record that reports, as ComponentType, the short name of component type C, and
 * requires a component label.
 */
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings
{
  public abstract record BaseComponentSettings<C> : IComponentSettings where C : Services.Components.IComponent
  {
    public string ComponentType => Services.Components.ComponentUtils.GetComponentTypeName(typeof(C));
    public required string ComponentLabel { get; init; }
    }
}
