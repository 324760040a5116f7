/*
 * Extends a device so it can be set to named settings, optionally at a position; SetMode names one
 * of three stages, or None.
 */
using MicroscopeCommon.Models.Commands.Executors;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace MicroscopeCommon.Services.Devices;

public enum SetMode
{
  BeforePosition,

  BeforeSettings,

  BeforeStack,

  None,
}

public interface ISettableDevice : IDevice
{
  IUserSettingsList<UserSettingsItem> Settings { get; }

  SetMode SetMode { get; }

  string SetLabel { get; }

  string SetLinkedDevice { get; }

  DeviceTaskResult Set(string settings, string? position = null);

  /// <summary>
  /// Returns a string and passes the description back through an out parameter.
  /// </summary>
  string GetSettingsDescription(string settings, out string description);
}
