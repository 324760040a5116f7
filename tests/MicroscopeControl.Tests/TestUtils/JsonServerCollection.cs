using System.Runtime.CompilerServices;

namespace MicroscopeControl.Tests;

/// <summary>
/// The JSON command server always listens on port 16951: every test class that starts it belongs
/// to this collection, so no two servers run at once.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class JsonServerCollection
{
    public const string Name = "JsonServer";
}

internal static class TestHome
{
    /// <summary>
    /// Points the user's home at a temporary folder for the whole test run, so that what the
    /// program keeps per user (the JSON server's key file under LocalApplicationData, ...) lands
    /// there. On Linux LocalApplicationData is $XDG_DATA_HOME, else $HOME/.local/share, and
    /// ApplicationData $XDG_CONFIG_HOME, else $HOME/.config; GetFolderPath gives "" for a folder
    /// that does not exist, so both are created.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Directory.CreateTempSubdirectory("mctests-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, true);
    }
}
