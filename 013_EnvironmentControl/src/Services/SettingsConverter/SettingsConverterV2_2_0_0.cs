/*
 * Migrates a settings directory to version 2.2.0.0. It loads the application settings JSON as a
 * dictionary, adds default CO2 and O2 regex patterns where they are absent, and saves the file. It
 * then stamps the target version into the application file and the three user settings files.
 * GetVersion reads that version string back. Convert returns null on success and the exception
 * message on failure, so callers must treat null as success.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace EnvironmentControl.Services.SettingsConverter;

public class SettingsConverterV2_2_0_0 : ISettingsConverter
{
    private const string ApplicationSettingsFile = "ApplicationSettings.json";
    
    private static readonly IImmutableList<string> UserSettingsFiles = ImmutableList.Create("GasSettings.json", "PID_EIntegralsCO2.json", "PID_EIntegralsO2.json");
    
    private const string VersionProperty = "Version";

    private const string RegExCO2Property = "RegExCO2";

    private const string RegExO2Property = "RegExO2";

    private const string DefaultRegExCO2 = @"Z (?<CO2Conc>[0-9]+)";
    
    private const string DefaultRegExO2 = @"% (?<O2Conc>[0-9\.]+)";
    
    public Version TargetVersion => new(2, 2, 0, 0);

    public string Convert(string settingsDirectory, ILogManager? logManager)
    {
        try
        {
            string applicationSettingsFile = Path.Combine(settingsDirectory, ApplicationSettingsFile);
            var applicationSettings = Json.LoadFromJsonFile<Dictionary<string, object>>(applicationSettingsFile);
            // Only a missing key gets a default, so patterns already in the file survive a second
            // run of the conversion.
            if (!applicationSettings.ContainsKey(RegExCO2Property))
            {
                applicationSettings[RegExCO2Property] = DefaultRegExCO2;
            }
            if (!applicationSettings.ContainsKey(RegExO2Property))
            {
                applicationSettings[RegExO2Property] = DefaultRegExO2;
            }
            Json.SaveToJsonFile(applicationSettingsFile, applicationSettings);
            // The version is stamped only after the save succeeds, so a failure while loading or
            // saving leaves the old version in place.
            UpdateVersion(settingsDirectory, TargetVersion);
        }
        catch (Exception e)
        {
            logManager?.Error("Error converting settings to version 2.2.0.0", e);
            // The error is reported through the return value rather than rethrown.
            return e.Message;
        }
        return null;
    }

    public Version? GetVersion(string settingsDirectory)
    {
        try
        {
            string applicationSettingsFile = Path.Combine(settingsDirectory, ApplicationSettingsFile);
            var settings = Json.LoadFromJsonFile<Dictionary<string, object>>(applicationSettingsFile);
            if (settings.TryGetValue(VersionProperty, out object? value))
            {
                // Only a JSON string is accepted; a number, a missing property or an unparseable
                // string (whose exception is swallowed below) all yield null.
                if (value is JsonElement { ValueKind: JsonValueKind.String } versionElement)
                {
                    return new Version(versionElement.ToString());
                }
            }
        }
        catch (Exception)
        {
            //ignore
        }
        return null;
    }

    public static void UpdateVersion(string settingsDirectory, Version version)
    {
        string applicationSettingsFile = Path.Combine(settingsDirectory, ApplicationSettingsFile);
        Json.SetProperty(applicationSettingsFile, VersionProperty, version.ToString());
        
        // There is no per-file catch, so an exception on one file stops the loop after earlier
        // files were already stamped.
        foreach (var file in UserSettingsFiles)
        {
            string settingsFile = Path.Combine(settingsDirectory, file);
            Json.SetProperty(settingsFile, VersionProperty, version.ToString());
        }
    }
}
