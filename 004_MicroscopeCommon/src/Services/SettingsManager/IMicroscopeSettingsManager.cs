/*
 * Loads and saves microscope, component, objective, driver, user and application settings, and
 * finds component and objective images, under the four directories it exposes. Each method returns
 * a string and passes loaded values back through out parameters, so callers must read the string
 * before trusting those values. Generic methods bind to the settings interfaces, so each category
 * takes only its own kind of settings type.
 */
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsManager;

namespace MicroscopeCommon.Services.SettingsManager;

public interface IMicroscopeSettingsManager : ISettingsManager
{
  string MicroscopeDirectory { get; }

  string ObjectiveDirectory { get; }

  string DriverDirectory { get; }

  string UserDirectory { get; }

  /// <summary>
  /// The type constraint allows any ISettings, and isObjective flags that the settings belong to an
  /// objective.
  /// </summary>
  string SaveSettings<T>(string directory, string name, string settingsName, T settings, bool isObjective = false)
    where T : ISettings;

  string LoadApplicationSettings(out MicroscopeApplicationSettings settings);

  string SaveApplicationSettings(MicroscopeApplicationSettings settings);

  string LoadMicroscopeSettings(out MicroscopeSettings settings);

  string GetComponentBasicInfo(string name, out string type, out string label);

  string GetComponentImage(string name, out string imagePath);

  string LoadComponentSettings<T>(string name, out T settings) where T : IComponentSettings;

  string SaveComponentSettings<T>(string name, T settings) where T : IComponentSettings;

  /// <summary>
  /// ignoreMissingSettings lets a caller ask for missing objective settings to be tolerated rather
  /// than reported.
  /// </summary>
  string LoadObjectiveSettings<T>(string name, out T settings, bool ignoreMissingSettings = false)
    where T : IObjectiveSettings;

  string SaveObjectiveSettings<T>(string name, T settings) where T : IObjectiveSettings;

  string GetObjectiveImage(string name, out string imagePath);

  string GetDriverType(string name, out string type);

  string LoadDriverSettings<T>(string name, out T settings) where T : IDriverSettings;

  string LoadUserSettings<T>(string name, string settingsName, out T settings, bool ignoreMissingSettings = false)
    where T : IUserSettings;

  /// <summary>
  /// The list is passed in and filled in place, not returned; isObjective and ignoreMissingSettings
  /// work as in the other methods.
  /// </summary>
  string LoadUserSettingsList<T>(string name, string settingsName, IUserSettingsList<T> userSettingsList,
    bool ignoreMissingSettings = false, bool isObjective = false) where T : UserSettingsItem;

  string SaveUserSettingsList<T>(string name, string settingsName, IUserSettingsList<T> userSettingsList,
    bool isObjective = false) where T : UserSettingsItem;
}
