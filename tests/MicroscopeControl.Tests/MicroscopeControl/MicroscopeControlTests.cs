/*
 * Tests the microscope control application's start-up and settings handling. They cover starting
 * the listed components from the sample settings, the start command of the startup view model,
 * finding and moving settings left by an older version, and converting version 3.0.0 settings
 * until they load. The settings tests each build their folders under a unique name and delete them
 * in a finally block, so a failed assertion leaves nothing behind.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using AcquisitionController;
using Camera;
using FilterWheel;
using IlluminationModule;
using JsonCommandServer;
using JsonCommandServer.Models.Settings;
using MicroscopeCommon.Services.SettingsManager;
using MicroscopeControl.Services.SettingsConverters;
using MicroscopeControl.Services.SettingsImporter;
using MicroscopeControl.UI;
using ObjectiveBlock;
using Photomanipulation;
using PyMCSLauncher;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using StageXYZ;
using TimeLapseController;

namespace MicroscopeControl.Tests;

/// <summary>
/// xUnit does not run classes in the same collection in parallel, so these tests never overlap with
/// the others in JsonServerCollection.
/// </summary>
[Collection(JsonServerCollection.Name)]
public class MicroscopeControlTests
{
    /// <summary>
    /// App.ComponentTypes, in its order. App derives from WPF's Application, so reading its static
    /// field would load PresentationFramework, which the test process cannot. ImageViewer is left out:
    /// with photomanipulation present its overlay view model holds a WPF Point (ImageViewerTests start it).
    /// </summary>
    private static readonly Type[] ComponentTypes =
    [
        typeof(IlluminationModuleComponent), typeof(PhotomanipulationComponent), typeof(FilterWheelComponent),
        typeof(AcquisitionControllerComponent), typeof(StageXYZComponent), typeof(ObjectiveBlockComponent),
        typeof(CameraComponent), typeof(TimeLapseControllerComponent),
        typeof(JsonCommandServerComponent), typeof(PyMCSLauncherComponent),
    ];

    [Fact]
    public void SampleSettingsStartEveryComponentOnTheSoftwareDrivers()
    {
        // Disposing at the end of the test stops every component started here.
        using var microscope = TestMicroscope.Start(ComponentTypes);

        // A null result means loading succeeded, and the loaded settings come back through the out
        // parameter.
        Assert.Null(microscope.Services.SettingsManager.LoadMicroscopeSettings(out var settings));
        // Both sides are sorted, so start order does not matter. "IMVIEWER" is dropped from the
        // expected names because ComponentTypes does not start every component the settings list.
        Assert.Equal(settings.Components.Where(c => c != "IMVIEWER").Order(), microscope.Components.Select(c => c.Name).Order());
        // Starting on the software drivers must raise no prompt.
        Assert.Empty(microscope.Prompts);

        // The main window's status follows the command server.
        var viewModel = new MicroscopeControlViewModel(microscope.Get<JsonCommandServerComponent>(), microscope.Services);
        Assert.Equal("Command server: waiting for a client", viewModel.CommandServerStatus);
        using var client = JsonTestClient.Connect();
        // Update runs before the second read so the view model takes up the connected client.
        viewModel.Update();
        Assert.Equal("Command server: client connected", viewModel.CommandServerStatus);
    }

    [Fact]
    public void StartupIsRequestedOnce()
    {
        var viewModel = new StartupViewModel(["Default", "Other"], ["Software"], ["Default"],
            "Default", "Water immersion 25X", "Software", "Default", false);
        var requests = 0;
        viewModel.StartupRequested += (_, _) => requests++;

        // The second Execute must not raise StartupRequested again.
        viewModel.StartCommand.Execute(null);
        viewModel.StartCommand.Execute(null);

        Assert.Equal(1, requests);
        // Once start is requested, the settings choices are locked.
        Assert.False(viewModel.CanChangeSettings);
    }

    [Fact]
    public void SettingsOfTheNewestOlderVersionAreFoundAndMoved()
    {
        // Under the temporary home of the test run (TestHome).
        var name = "mctests-" + Guid.NewGuid().ToString("N");
        // The folder name carries a new Guid, so parallel or repeated runs never share a settings
        // tree.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
        var versions = Path.Combine(root, "Settings");
        try
        {
            // With no folder present, the lookup yields null.
            Assert.Null(SettingsImporter.FindOldSettings(name));
            // The folders mix a four-part version, versions above and below 3.1.0, and "Backup",
            // which is not a version. The expected 3.1.0 result shows that higher versions and
            // non-version names are passed over.
            foreach (var folder in new[] { "2.2.1.0", "3.1.0", "3.0.0", "9.0.0", "Backup" })
            {
                Directory.CreateDirectory(Path.Combine(versions, folder));
            }

            var found = SettingsImporter.FindOldSettings(name);

            Assert.Equal((Path.Combine(versions, "3.1.0"), new Version(3, 1, 0)), found);
            // The destination is named after the running assembly's version, which is where the
            // current settings live.
            var current = Path.Combine(versions, typeof(SettingsImporter).Assembly.GetName().Version!.ToString());
            SettingsImporter.MoveOldSettings(found!.Value.Path, current);
            Assert.True(Directory.Exists(current));
            // The old folder is gone afterwards, so the settings were moved, not copied.
            Assert.False(Directory.Exists(found.Value.Path));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SettingsOfVersion300AreConvertedToSettingsThatLoad()
    {
        // CreateTempSubdirectory appends a random suffix to the prefix, giving each run its own
        // folder.
        var directory = Directory.CreateTempSubdirectory("mctests-v300-").FullName;
        try
        {
            // The sample settings as version 3.0.0 wrote them.
            TestMicroscope.CopyDirectory(TestMicroscope.SampleSettingsDirectory(), directory);
            var microscope = Path.Combine(directory, "Microscope", "Default");
            // These edits give the sample settings the marks of 3.0.0: the version number, a
            // JetrawDevice entry, a command server file holding only type and label, an empty
            // region list, and a License.json.
            Json.SetProperty(Path.Combine(directory, "Microscope", "ApplicationSettings.json"), "Version", "3.0.0");
            Json.SetProperty(Path.Combine(microscope, "CAM_Component.json"), "JetrawDevice", "GPU");
            File.WriteAllText(Path.Combine(microscope, "COMSERV_Component.json"),
                """{"ComponentType":"JsonCommandServer","ComponentLabel":"Command Server"}""");
            File.WriteAllText(Path.Combine(directory, "User", "Default", "PHMAN_RegionSettings.json"), """{"Items":[],"Version":"3.0.0"}""");
            File.WriteAllText(Path.Combine(directory, "License.json"), "{}");
            var manager = new SettingsConversionManager(ImmutableList.Create<ISettingsConverter>(
                new SettingsConverterV2_2_0_0(), new SettingsConverterV2_2_1_0(), new SettingsConverterV3_0_0(),
                new SettingsConverterV3_1_0(), new SettingsConverterV3_1_1()));

            Assert.True(manager.NeedConversion(directory));
            // The null result means no error. Conversion must leave nothing more to convert, as
            // the next assertion checks.
            Assert.Null(manager.Convert(directory, null));

            Assert.False(manager.NeedConversion(directory));
            // Conversion removes License.json and the JetrawDevice property.
            Assert.False(File.Exists(Path.Combine(directory, "License.json")));
            Assert.False(Json.LoadFromJsonFile<JsonObject>(Path.Combine(microscope, "CAM_Component.json")).ContainsKey("JetrawDevice"));
            var regions = Json.LoadFromJsonFile<JsonObject>(Path.Combine(directory, "User", "Default", "PHMAN_RegionSettings.json"));
            // The empty region list is filled with one Rectangle and one Ellipse entry, in that
            // order.
            Assert.Equal(["Rectangle", "Ellipse"], regions["Items"]!.AsArray().Select(item => (string)item!["Type"]!));
            var settingsManager = new FileMicroscopeSettingsManager(directory) { MicroscopeDirectory = microscope };
            Assert.Null(settingsManager.LoadApplicationSettings(out var applicationSettings));
            // The L suffix keeps the product in long: 4 × 1024³ = 4294967296 bytes, which would
            // overflow int.
            Assert.Equal(4L * 1024 * 1024 * 1024, applicationSettings.MaxCacheSize);
            Assert.Null(settingsManager.LoadComponentSettings("COMSERV", out JsonCommandServerComponentSettings commandServerSettings));
            // The converted command server settings now name "TLAPSE".
            Assert.Equal("TLAPSE", commandServerSettings.TimeLapseControllerName);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void RegionSettingsAreConvertedWithNoMicroscopeFolder()
    {
        var directory = Directory.CreateTempSubdirectory("mctests-v310-").FullName;
        try
        {
            // Only ApplicationSettings.json sits under Microscope, with no Default folder. This
            // checks that the 3.1.0 converter handles the region file without one.
            Directory.CreateDirectory(Path.Combine(directory, "Microscope"));
            Directory.CreateDirectory(Path.Combine(directory, "User", "Default"));
            File.WriteAllText(Path.Combine(directory, "Microscope", "ApplicationSettings.json"), """{"Version":"3.0.0"}""");
            var regionsFile = Path.Combine(directory, "User", "Default", "PHMAN_RegionSettings.json");
            File.WriteAllText(regionsFile, """{"Items":[],"Version":"3.0.0"}""");

            Assert.Null(new SettingsConverterV3_1_0().Convert(directory, null));

            var regions = Json.LoadFromJsonFile<JsonObject>(regionsFile);
            Assert.Equal(["Rectangle", "Ellipse"], regions["Items"]!.AsArray().Select(item => (string)item!["Type"]!));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
