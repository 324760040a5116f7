using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Converts the JSON of one user settings list to TargetVersion.
/// </summary>
public interface IUserSettingsConverter
{
    Version TargetVersion { get; }

    /// <summary>
    /// Null on success, else the error (convertedJsonSettings then stays null).
    /// </summary>
    string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager);

    /// <summary>
    /// The list's "Version", null if it has none.
    /// </summary>
    Version? GetVersion(string jsonSettings);
}
