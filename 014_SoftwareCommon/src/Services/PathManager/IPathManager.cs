namespace SoftwareCommon.Services.PathManager;

public interface IPathManager
{
    /// <summary>
    /// Settings of the running version.
    /// </summary>
    string AppSettingsDirectory { get; }

    string AppLogsDirectory { get; }

    /// <summary>
    /// The user's roaming application data.
    /// </summary>
    string AppDataDirectory { get; }

    /// <summary>
    /// The user's application data on this machine.
    /// </summary>
    string LocalAppDataDirectory { get; }
}
