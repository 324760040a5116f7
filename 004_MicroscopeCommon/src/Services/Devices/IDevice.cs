/*
 * Device contract: a command executor with user settings and a status, set up by Initialize, then
 * driven by a device thread through connect, disconnect and ping calls that return
 * DeviceTaskResult, with blocking and Begin variants.
 */
using MicroscopeCommon.Models.Commands.Executors;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace MicroscopeCommon.Services.Devices;

public enum DeviceStatus
{
  Disconnected,

  Ready,

  Busy
}

public interface IDevice : IAdvancedModifiable, ICommandExecutor, IUserSettingsOwner, IDisposable
{
  DeviceStatus DeviceStatus { get; }

  DeviceTaskState DeviceTaskState { get; }

  string Name { get; }

  string Initialize(string name, MicroscopeAppServices services);

  void StartDeviceThread();

  DeviceTaskResult Connect();

  DeviceTaskResult BeginConnect();

  DeviceTaskResult Disconnect();

  DeviceTaskResult BeginDisconnect();

  DeviceTaskResult Ping();

  /// <summary>
  /// The default Timeout.Infinite is -1, meaning no time limit.
  /// </summary>
  DeviceTaskResult WaitReady(int timeout = Timeout.Infinite);
}
