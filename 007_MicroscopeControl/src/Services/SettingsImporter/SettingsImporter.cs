using System.IO;
using System.Linq;
using System.Reflection;
using SoftwareCommon.Services.PathManager;

namespace MicroscopeControl.Services.SettingsImporter;

/// <summary>
/// Settings are kept per version, side by side (PathManager: .../name/Settings/version). A new version
/// takes over the settings of the newest older one.
/// </summary>
public static class SettingsImporter
{
    /// <summary>
    /// The newest settings folder of a version older than this program's, beside the current one;
    /// null if there is none.
    /// </summary>
    public static (string Path, Version Version)? FindOldSettings(string applicationDirectoryName)
    {
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
        var currentDirectory = new PathManager(applicationDirectoryName, currentVersion).AppSettingsDirectory;
        var versionsDirectory = Path.GetDirectoryName(currentDirectory)!;
        if (!Directory.Exists(versionsDirectory))
        {
            return null;
        }

        // Folders whose name is not a version are not settings of this program.
        var oldSettings = Directory.GetDirectories(versionsDirectory)
            .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileName(path), out var version) ? version : null))
            .Where(settings => settings.Version is not null && settings.Version < currentVersion)
            .MaxBy(settings => settings.Version);
        return oldSettings.Path is null ? null : (oldSettings.Path, oldSettings.Version!);
    }

    /// <summary>
    /// Moves the whole folder: the old version's settings become this version's.
    /// </summary>
    public static void MoveOldSettings(string from, string to)
    {
        Directory.Move(from, to);
    }
}
