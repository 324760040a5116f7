/*
 * Drives the time-lapse controller through its panel view model on a microscope started with a
 * chosen set of components. The tests then check the prompts raised, the camera buffer's metadata,
 * the saved files, and the stage and filter-wheel state. Each test starts its own TestMicroscope,
 * so settings and output folders are fresh, and Click blocks until a run ends by polling the
 * panel's Update. One test also reads the last image back through the JSON command server to check
 * its size and byte count.
 */
using AcquisitionController;
using Camera;
using FilterWheel;
using IlluminationModule;
using ImageViewer;
using JsonCommandServer;
using ObjectiveBlock;
using Photomanipulation;
using SoftwareCommon.UI.Core;
using StageXYZ;
using TimeLapseController;
using TimeLapseController.UI;

namespace MicroscopeControl.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, so only one server at a time listens on
/// the fixed port.
/// </summary>
[Collection(JsonServerCollection.Name)]
public class TimeLapseControllerTests
{
    /// <summary>
    /// App.ComponentTypes' order, without the photomanipulation (its image overlay holds a WPF type)
    /// unless asked for, and then without the image viewer.
    /// </summary>
    private static TestMicroscope StartMicroscope(bool photomanipulation = false) => TestMicroscope.Start(
        [typeof(IlluminationModuleComponent), .. photomanipulation ? [typeof(PhotomanipulationComponent)] : Type.EmptyTypes,
        typeof(FilterWheelComponent), typeof(AcquisitionControllerComponent), typeof(StageXYZComponent), typeof(ObjectiveBlockComponent),
        .. photomanipulation ? Type.EmptyTypes : [typeof(ImageViewerComponent), typeof(CameraComponent)],
        typeof(TimeLapseControllerComponent), typeof(JsonCommandServerComponent)]);

    /// <summary>
    /// Clicks the button and lets the panel's update timer run until the run has ended.
    /// </summary>
    private static void Click(TimeLapseControllerViewModel panel, ViewModelCommand command)
    {
        // This fails at once if the command cannot run, rather than waiting out the deadline.
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        // The loop sleeps 20 ms and calls Update, which refreshes IsRunning, at least once before
        // its first check. It gives up after 30 s, and the assert then fails if the run is still
        // going.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        do
        {
            Thread.Sleep(20);
            panel.Update();
        } while (panel.IsRunning && DateTime.UtcNow < deadline);
        Assert.False(panel.IsRunning);
    }

    /// <summary>
    /// The camera's storage profile saves into a temporary folder; the stage at P1, plane 1 of Z1.
    /// </summary>
    private static string Prepare(TestMicroscope microscope)
    {
        // Images go into the per-test folder, so Dispose deletes them.
        string folder = Path.Combine(Path.GetDirectoryName(microscope.SettingsDirectory)!, "Images");
        var camera = microscope.Get<CameraComponent>().Device;
        var storage = camera.StorageSettings.GetItem("Default")!;
        storage.Path = folder;
        storage.Autosave = true;
        Assert.Null(camera.Set("Full", "Default").Error);
        // The stage goes to position P1, Z stack Z1, plane 1; a failed move fails the test.
        Assert.Null(microscope.Get<StageXYZComponent>().Device.Move("P1", "Z1", 1).Error);
        return folder;
    }

    [Fact]
    public void AcquireSavesTheZStackAtTheStagePosition()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();
        string folder = Prepare(microscope);
        var panel = microscope.Get<TimeLapseControllerComponent>().ViewModel;
        // The sample's illumination filter wheel is set before the stack.
        panel.SettableDevices.Single().SelectedSettings = "GFP";

        Click(panel, panel.AcquireCommand);

        Assert.Empty(microscope.Prompts);
        Assert.Equal("GFP", microscope.Get<FilterWheelComponent>().Device.CurrentFilter);
        // Z1 has 10 planes; one channel, the illumination preset.
        var size = microscope.Get<CameraComponent>().Device.Buffer.Metadata!.ImageSize;
        Assert.Equal((10, 1), (size.Planes, size.Channels));
        // The pattern expects one file per plane, with Z* matching the plane index; AllDirectories
        // also counts files saved into subfolders.
        Assert.Equal(10, Directory.GetFiles(folder, "Default_P1_X0_Y0_CH1_V1_Z*.png", SearchOption.AllDirectories).Length);
        // After the stack, the stage is back at plane 1, where Prepare left it.
        Assert.Equal(1, microscope.Get<StageXYZComponent>().Device.CurrentPlane);

        // Plane 10 is the last of the ten planes; 512 × 512 pixels at two bytes each gives 524,288
        // bytes of data.
        var (image, data) = client.SendWithData("CAM", "ImageGet", new { Plane = 10 });
        Assert.True(image["Success"]!.GetValue<bool>(), (string?)image["ErrorMessage"]);
        Assert.Equal((512, 512), (image["Width"]!.GetValue<int>(), image["Height"]!.GetValue<int>()));
        Assert.Equal(512 * 512 * 2, data.Length);
    }

    [Fact]
    public void LiveWritesNothing()
    {
        using var microscope = StartMicroscope();
        string folder = Prepare(microscope);
        var panel = microscope.Get<TimeLapseControllerComponent>().ViewModel;

        Click(panel, panel.LiveCommand);

        Assert.Empty(microscope.Prompts);
        Assert.Equal(10, microscope.Get<CameraComponent>().Device.Buffer.Metadata!.ImageSize.Planes);
        // Autosave is on, but Live saves nothing, so the folder is never created.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void PresetGoneReportsAndLeavesTheCameraReady()
    {
        using var microscope = StartMicroscope();
        Prepare(microscope);
        var panel = microscope.Get<TimeLapseControllerComponent>().ViewModel;
        var acquisitionController = microscope.Get<AcquisitionControllerComponent>();

        // Renamed by a script after the panel's last update: the panel still selects "Default".
        acquisitionController.Device.ExposureSettings.GetItem("Default")!.Name = "Renamed";
        Click(panel, panel.AcquireCommand);
        Assert.Equal(["Acquire: Exposure settings 'Default' does not exit."], microscope.Prompts);

        // After the acquisition controller's view model updates, the next run uses "Renamed". No
        // new prompt appears, and the buffer records that profile, which shows the camera works
        // again after the failed run.
        acquisitionController.ViewModel.Update();
        Click(panel, panel.AcquireCommand);
        Assert.Single(microscope.Prompts);
        Assert.Equal("Renamed", microscope.Get<CameraComponent>().Device.Buffer.Metadata!.SettingsProfile);
    }

    [Fact]
    public void PhotomanipulatesTheRegionOfTheStagePosition()
    {
        using var microscope = StartMicroscope(photomanipulation: true);
        // Only the position is given here, with no Z stack or plane.
        Assert.Null(microscope.Get<StageXYZComponent>().Device.Move("P1").Error);
        var panel = microscope.Get<TimeLapseControllerComponent>().ViewModel;

        Click(panel, panel.PhotomanipulateCommand);
        // With no region at P1, the command fails with one prompt. After P1 gets a region, the
        // second run adds none, so the count stays at one.
        Assert.Equal(["Photomanipulate: No photomanipulation region is selected at the current stage position."], microscope.Prompts);

        microscope.Get<PhotomanipulationComponent>().PositionCoordinatesSettings.GetItem("P1")!.Region = "Rectangle 10x10um";
        Click(panel, panel.PhotomanipulateCommand);
        Assert.Single(microscope.Prompts);
    }
}
