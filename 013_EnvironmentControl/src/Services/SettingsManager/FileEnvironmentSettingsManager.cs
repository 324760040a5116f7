/*
 * Joins a fixed file name to the directory given at construction and passes the path to the base
 * class, returning its error string, which callers treat as success when null. Application
 * settings load through LoadSettings, gas settings and learned integrals through LoadUserSettings;
 * SaveEIntegrals is the only method here that writes.
 */
using EnvironmentControl.Models.Settings;
using SoftwareCommon.Services.SettingsManager;
using System.IO;

namespace EnvironmentControl.Services.SettingsManager;

/// <summary>
/// Reads and writes the settings files, all directly in the settings directory (the layout
/// SettingsConverterV2_2_0_0 works on).
/// </summary>
public class FileEnvironmentSettingsManager : FileSettingsManager
{
    private const string ApplicationSettingsFile = "ApplicationSettings.json";
    private const string GasSettingsFile = "GasSettings.json";
    /// <summary>
    /// "CO2" gives "PID_EIntegralsCO2.json".
    /// </summary>
    private const string EIntegralsPrefix = "PID_EIntegrals";

    private readonly string _settingsDirectory;

    public FileEnvironmentSettingsManager(string settingsDirectory)
    {
        _settingsDirectory = settingsDirectory;
    }

    public string? LoadApplicationSettings(out ApplicationSettings settings)
    {
        return LoadSettings(Path.Combine(_settingsDirectory, ApplicationSettingsFile), out settings);
    }

    public string? LoadGasSettings(out GasSettings settings)
    {
        return LoadUserSettings(Path.Combine(_settingsDirectory, GasSettingsFile), out settings);
    }

    public string? LoadEIntegrals(string gas, out PIDEIntegrals settings)
    {
        // Load and save build the name the same way, so "O2" reads and writes
        // PID_EIntegralsO2.json in the same directory.
        return LoadUserSettings(Path.Combine(_settingsDirectory, EIntegralsPrefix + gas + ".json"), out settings);
    }

    public string? SaveEIntegrals(string gas, PIDEIntegrals settings)
    {
        return SaveSettings(Path.Combine(_settingsDirectory, EIntegralsPrefix + gas + ".json"), settings);
    }
}
