/*
 * Runs SettingsConversionManager over a temporary settings folder, created per test instance, that
 * holds only Microscope/ApplicationSettings.json at version 3.0.0. On success StampingConverter
 * writes its target version into that file, and its GetVersion reads the version back, so
 * NeedConversion sees what has already run; the shared _ran list records the order of calls. The
 * tests check which converters run and in what order, and that an error stops the chain without
 * advancing the version.
 */
using System.Collections.Immutable;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace MicroscopeControl.Tests;

public class SettingsConversionManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("mctests-conversion-").FullName;

    /// <summary>
    /// Every converter of a test appends its target version here, in the order the manager calls
    /// it.
    /// </summary>
    private readonly List<string> _ran = [];

    /// <summary>
    /// Reads and stamps "Version" of Microscope/ApplicationSettings.json as the program's
    /// converters do, and records that it ran.
    /// </summary>
    private sealed class StampingConverter(string targetVersion, List<string> ran, string? error = null) : ISettingsConverter
    {
        public Version TargetVersion { get; } = new(targetVersion);

        public string? Convert(string settingsDirectory, ILogManager? logManager)
        {
            ran.Add(targetVersion);
            // A failing converter leaves the file's version unchanged, so the settings still look
            // unconverted afterwards.
            if (error == null) Json.SetProperty(ApplicationSettingsFile(settingsDirectory), "Version", targetVersion);
            return error;
        }

        /// <summary>
        /// TryGetProperty returns an error string, so null means the Version property was found and
        /// can be parsed.
        /// </summary>
        public Version? GetVersion(string settingsDirectory)
            => Json.TryGetProperty(ApplicationSettingsFile(settingsDirectory), "Version", out string? version) == null ? new Version(version!) : null;
    }

    private static string ApplicationSettingsFile(string settingsDirectory) => Path.Combine(settingsDirectory, "Microscope", "ApplicationSettings.json");

    public SettingsConversionManagerTests()
    {
        Directory.CreateDirectory(Path.Combine(_directory, "Microscope"));
        // DefaultUser is there to show that stamping a new version leaves the file's other
        // properties intact.
        File.WriteAllText(ApplicationSettingsFile(_directory), """{"DefaultUser":"Default","Version":"3.0.0"}""");
    }

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void OnlyConvertersNewerThanTheSettingsRunInVersionOrder()
    {
        var manager = new SettingsConversionManager(ImmutableList.Create<ISettingsConverter>(
            new StampingConverter("3.1.1", _ran), new StampingConverter("2.2.0.0", _ran), new StampingConverter("3.0.0", _ran), new StampingConverter("3.1.0", _ran)));

        Assert.True(manager.NeedConversion(_directory));
        Assert.Null(manager.Convert(_directory, null));
        Assert.Equal(["3.1.0", "3.1.1"], _ran);
        // The file now says 3.1.1, the newest target, so no converter is left to run.
        Assert.False(manager.NeedConversion(_directory));
        Assert.Equal("Default", Json.LoadFromJsonFile<Dictionary<string, object>>(ApplicationSettingsFile(_directory))["DefaultUser"].ToString());
    }

    [Fact]
    public void AFailingConverterStopsTheConversion()
    {
        var manager = new SettingsConversionManager(ImmutableList.Create<ISettingsConverter>(
            new StampingConverter("3.1.0", _ran, "Broken file."), new StampingConverter("3.1.1", _ran)));

        // The error of 3.1.0 is returned as is, and 3.1.1 is never called.
        Assert.Equal("Broken file.", manager.Convert(_directory, null));
        Assert.Equal(["3.1.0"], _ran);
        // The file still says 3.0.0, so the settings still need conversion.
        Assert.True(manager.NeedConversion(_directory));
    }
}
