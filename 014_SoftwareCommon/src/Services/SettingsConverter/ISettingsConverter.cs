using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Converts a whole settings directory to TargetVersion and stamps that version into it.
/// </summary>
public interface ISettingsConverter
{
    Version TargetVersion { get; }

    /// <summary>
    /// Null on success, else the error.
    /// </summary>
    string? Convert(string settingsDirectory, ILogManager? logManager);

    /// <summary>
    /// The version of the settings in the directory, null if unknown.
    /// </summary>
    Version? GetVersion(string settingsDirectory);
}
