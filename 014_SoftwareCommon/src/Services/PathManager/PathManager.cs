using System.IO;

namespace SoftwareCommon.Services.PathManager;

/// <summary>
/// Folders of an application named applicationDirectoryName, under the user's application data
/// folders (%APPDATA% and %LOCALAPPDATA% on Windows, ~/.config and ~/.local/share on Linux).
/// Settings are kept per version, LocalAppData/name/Settings/version, so each version converts
/// its own copy; logs go to LocalAppData/name/Logs.
/// </summary>
public class PathManager : IPathManager
{
    public PathManager(string applicationDirectoryName, Version? version)
    {
        AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), applicationDirectoryName);
        LocalAppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationDirectoryName);
        AppSettingsDirectory = Path.Combine(LocalAppDataDirectory, "Settings", version?.ToString() ?? "");
        AppLogsDirectory = Path.Combine(LocalAppDataDirectory, "Logs");
    }

    public string AppSettingsDirectory { get; }

    public string AppLogsDirectory { get; }

    public string AppDataDirectory { get; }

    public string LocalAppDataDirectory { get; }
}
