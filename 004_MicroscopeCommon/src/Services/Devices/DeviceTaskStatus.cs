/*
 * State of a device task: running, succeeded or failed.
 */
namespace MicroscopeCommon.Services.Devices;

public enum DeviceTaskStatus
{
  Running,

  Success,

  Error
}
