/*
 * A component that owns a device.
 */
using MicroscopeCommon.Services.Devices;

namespace MicroscopeCommon.Services.Components;

public interface IDeviceComponent : IComponent
{
  IDevice Device { get; }
}
