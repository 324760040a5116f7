using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.SettingsManager;

/// <summary>
/// Settings as JSON files (Json.DefaultJsonOptions). Each method returns null on success, else
/// the error: a missing file (unless ignoreMissingSettings), invalid JSON or a missing required
/// property.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    /// <summary>
    /// A missing file with ignoreMissingSettings gives no error and default settings.
    /// </summary>
    protected string? LoadSettings<T>(string file, out T settings, bool ignoreMissingSettings = false) where T : ISettings
        => Load(file, out settings, null, null, ignoreMissingSettings);

    /// <summary>
    /// Creates the file's directory if needed. A ModifiableObject is written under its ObjectLock,
    /// a user settings list as {"Items": [...], "Version": application version}.
    /// </summary>
    protected string? SaveSettings<T>(string file, T settings) where T : ISettings
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            lock ((settings as ILockable)?.ObjectLock ?? new object())
            {
                Json.SaveToJsonFile(file, settings);
            }
            return null;
        }
        catch (Exception ex)
        {
            return $"Settings file '{file}' could not be saved. {ex.Message}";
        }
    }

    /// <summary>
    /// The JSON is first brought up to date by conversionManager, if given.
    /// </summary>
    protected string? LoadUserSettings<T>(string file, out T settings, UserSettingsConversionManager? conversionManager = null,
        ILogManager? logManager = null, bool ignoreMissingSettings = false) where T : IUserSettings
        => Load(file, out settings, conversionManager, logManager, ignoreMissingSettings);

    /// <summary>
    /// Fills the list passed in (a UserSettingsList) with the file's items, replacing those it
    /// held. A missing file with ignoreMissingSettings leaves the list as it is.
    /// </summary>
    protected string? LoadUserSettingsList<T>(string file, IUserSettingsList<T> list, UserSettingsConversionManager? conversionManager = null,
        ILogManager? logManager = null, bool ignoreMissingSettings = false) where T : UserSettingsItem
    {
        if (list is not UserSettingsList<T> userSettingsList) return $"{list.GetType().Name} cannot be loaded from a file.";

        var error = Load(file, out JsonObject? jsonObject, conversionManager, logManager, ignoreMissingSettings);
        if (error != null || jsonObject == null) return error;

        try
        {
            var items = jsonObject["Items"] as JsonArray ?? throw new JsonException("Property 'Items' is missing.");
            userSettingsList.SetItems(items.Select(i => i.Deserialize<T>(Json.DefaultJsonOptions) ?? throw new JsonException("An item is null.")).ToList());
            return null;
        }
        catch (Exception ex)
        {
            return $"Settings file '{file}' is not valid. {ex.Message}";
        }
    }

    private static string? Load<T>(string file, out T settings, UserSettingsConversionManager? conversionManager, ILogManager? logManager,
        bool ignoreMissingSettings)
    {
        settings = default!;
        if (!File.Exists(file)) return ignoreMissingSettings ? null : $"Settings file '{file}' does not exist.";

        try
        {
            var json = File.ReadAllText(file);
            if (conversionManager != null)
            {
                var error = conversionManager.Convert(json, out var convertedJson, logManager);
                if (error != null) return $"Settings file '{file}' could not be converted. {error}";
                json = convertedJson!;
            }

            settings = Json.LoadFromJsonString<T>(json);
            return null;
        }
        catch (Exception ex)
        {
            return $"Settings file '{file}' is not valid. {ex.Message}";
        }
    }
}
