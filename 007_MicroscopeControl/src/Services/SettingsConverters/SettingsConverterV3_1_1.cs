/*
 * Migrates a settings directory to version 3.1.1. It sets the maximum cache size in the microscope
 * application settings and deletes the two license files from the settings root when they exist.
 * It then stamps the new version and returns an error message or null.
 */
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System.IO;

namespace MicroscopeControl.Services.SettingsConverters;

public class SettingsConverterV3_1_1 : ISettingsConverter
{

    public Version TargetVersion => new(3, 1, 1);
    public string? Convert(string settingsDirectory, ILogManager? logManager)
    {
        try
        {
            logManager?.Debug("Converting application settings");
            string appSettings = Path.Combine(settingsDirectory, "Microscope", "ApplicationSettings.json");
            var data = Json.LoadFromJsonFile<Dictionary<string, object>>(appSettings);

            // Overwrites any existing value with 4 GiB, which is 4294967296 bytes; the L suffix
            // keeps the product in 64-bit arithmetic, since the result does not fit in an int.
            data["MaxCacheSize"] = 4L * 1024 * 1024 * 1024;
            Json.SaveToJsonFile(appSettings, data);

            logManager?.Debug("Removing old license files");
            if (File.Exists(Path.Combine(settingsDirectory, "License.json")))
            {
                File.Delete(Path.Combine(settingsDirectory, "License.json"));
            }
            if (File.Exists(Path.Combine(settingsDirectory, "License.key")))
            {
                File.Delete(Path.Combine(settingsDirectory, "License.key"));
            }
            // Update Version

            SettingsConverterV2_2_0_0.UpdateVersion(settingsDirectory, TargetVersion);
        }
        catch (Exception ex)
        {
            // A failure at any step skips the version stamp, but changes already saved, such as
            // the cache size, remain.
            return ex.Message;
        }
        return null;
    }

    public Version? GetVersion(string settingsDirectory)
    {
        return SettingsConverterV2_2_0_0.GetApplicationVersion(settingsDirectory);

    }
}
