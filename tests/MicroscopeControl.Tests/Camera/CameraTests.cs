/*
 * Tests the camera component in a test microscope with stage, objective block, image viewer and
 * JSON command server. The tests cover connecting with stored profiles; script commands for sensor
 * info, offset, view, image and projection; and recovery after a failed acquisition. Parameters
 * describes a three-plane stack by default, and Acquire starts it and waits for the camera to
 * become ready again.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Camera;
using Camera.Models;
using Camera.Services.Devices;
using ImageIO.Models;
using ImageIO.Services.ImageWriters;
using ImageViewer;
using JsonCommandServer;
using ObjectiveBlock;
using SoftwareCommon.Models.Math;
using StageXYZ;

namespace MicroscopeControl.Tests;

[Collection(JsonServerCollection.Name)]
public class CameraTests
{
    private static TestMicroscope StartMicroscope() => TestMicroscope.Start(typeof(StageXYZComponent), typeof(ObjectiveBlockComponent),
        typeof(ImageViewerComponent), typeof(CameraComponent), typeof(JsonCommandServerComponent));

    private static void AssertSuccess(JsonNode response) =>
        Assert.True(response["Success"]!.GetValue<bool>(), (string?)response["ErrorMessage"]);

    /// <summary>
    /// A stack of the given planes of channel 0, view 1, as a time-lapse step would ask for it.
    /// </summary>
    internal static AcquisitionParameters Parameters(IImageWriter writer, int planes = 3) => new()
    {
        FrameCount = planes,
        Position = "P1",
        SettingsProfile = "S1",
        TimePoint = 0,
        TileId = new Vector2I(0, 0),
        TileCount = new Vector2I(1, 1),
        ChannelNames = ["488"],
        ChannelColors = [new ImageColor(0, 255, 0)],
        ChannelSequence = [ImmutableList.Create(0)],
        CameraSequence = [ImmutableList.Create(0)],
        View1 = true,
        View2 = false,
        ExperimentDirectory = Path.GetTempPath(),
        AcquisitionDateTime = DateTime.Now,
        TimeDelta = 0,
        TimeInterval = null,
        Coordinates = new Vector3D(0, 0, 0),
        VoxelSizeZ = 1,
        ImageWriter = writer
    };

    /// <summary>
    /// Returns the first error, from AcquireStart if it fails, else from WaitReady after up to ten
    /// seconds; null means the stack was taken.
    /// </summary>
    private static string? Acquire(CameraDevice camera, AcquisitionParameters parameters, bool isFirstImage = true, bool canSave = false)
    {
        var started = camera.AcquireStart(parameters, new AcquisitionContext(AcquisitionContext.AcquisitionMode.Experiment, isFirstImage),
            default, canSave);
        return started.Error ?? camera.WaitReady(10_000).Error;
    }

    [Fact]
    public void CameraConnectsWithStoredProfiles()
    {
        using var microscope = StartMicroscope();
        var camera = microscope.Get<CameraComponent>().Device;

        // On connect the stored profiles are applied: "Full" gives a 512 by 512 AOI and "Default"
        // gives PNG storage.
        Assert.Equal(MicroscopeCommon.Services.Devices.DeviceStatus.Ready, camera.DeviceStatus);
        Assert.Equal("Full", camera.CurrentCameraSettings);
        Assert.Equal("Default", camera.CurrentStorageSettings);
        Assert.Equal((512, 512), (camera.AOIWidth, camera.AOIHeight));
        Assert.Equal(ImageFormat.Png, camera.StorageFormat);

        // A reconnect applies the profiles chosen last.
        var small = camera.CameraSettings.AddNewItem("Small");
        // Only the new profile's width differs, so the width read after reconnecting shows which
        // profile was applied.
        small.AOIWidth = 256;
        Assert.Null(camera.Set("Small", "Default").Error);
        Assert.Null(camera.Disconnect().Error);
        Assert.Null(camera.Connect().Error);
        Assert.Equal(("Small", 256), (camera.CurrentCameraSettings, camera.AOIWidth));
    }

    [Fact]
    public void ScriptReadsSensorAndSetsOffsetAndView()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();

        var sensor = client.Send("CAM", "GetSensorInfo");
        // The sensor is 2048 square while the AOI is 512, and offsets are checked against this
        // sensor.
        Assert.Equal((2048, 2048), (sensor["Width"]!.GetValue<int>(), sensor["Height"]!.GetValue<int>()));

        AssertSuccess(client.Send("CAM", "OffsetSet", new { OffsetX = 10, OffsetY = -5 }));
        var offset = client.Send("CAM", "OffsetGet");
        Assert.Equal((10, -5), (offset["OffsetX"]!.GetValue<int>(), offset["OffsetY"]!.GetValue<int>()));
        // The offset is kept per objective.
        Assert.Contains("\"OffsetX\": 10", File.ReadAllText(Path.Combine(microscope.SettingsDirectory, "Objective", "Water immersion 25X", "CAM_Objective.json")));
        // An X offset of 2040 on the 2048-wide sensor is refused with this message.
        Assert.Equal("Offsets are not valid, resulting image size would be smaller than 10px.",
            (string?)client.Send("CAM", "OffsetSet", new { OffsetX = 2040, OffsetY = 0 })["ErrorMessage"]);

        AssertSuccess(client.Send("CAM", "DisplayedViewSet", new { View = 1 }));
        // The message gives the valid range as 1 to 1, so only view 1 is accepted.
        Assert.Equal("View is not valid, should be between 1 and 1.", (string?)client.Send("CAM", "DisplayedViewSet", new { View = 2 })["ErrorMessage"]);
        // No acquisition has run yet, so image info and projection both fail.
        Assert.Equal("No image available!", (string?)client.Send("CAM", "ImageInfoGet")["ErrorMessage"]);
        Assert.Equal("No max projection available for the specified projection type.",
            (string?)client.Send("CAM", "GetMaxProjection")["ErrorMessage"]);
    }

    [Fact]
    public void ScriptGetsImageAndMaxProjectionAfterAcquisition()
    {
        using var microscope = StartMicroscope();
        using var client = JsonTestClient.Connect();
        var camera = microscope.Get<CameraComponent>().Device;

        // A three-plane PNG stack taken without saving; the commands below read it back from the
        // camera.
        Assert.Null(Acquire(camera, Parameters(new ImageWriter(microscope.SettingsDirectory, ImageFormat.Png, CompressionMethod.Lzw))));

        var info = client.Send("CAM", "ImageInfoGet");
        Assert.Equal((512, 512, 3, "P1"), (info["Width"]!.GetValue<int>(), info["Height"]!.GetValue<int>(), info["Planes"]!.GetValue<int>(), (string?)info["Position"]));
        Assert.Equal(0.26, info["VoxelX"]!.GetValue<double>());

        // Plane 2 is compared with planes[1], which the buffer returned for index 2, so the
        // command's plane numbers match the buffer's.
        var (image, data) = client.SendWithData("CAM", "ImageGet", new { Plane = 2 });
        AssertSuccess(image);
        byte[][] planes = [.. Enumerable.Range(1, 3).Select(p => camera.Buffer.GetImage(0, 0, p)!)];
        Assert.Equal(planes[1], data);

        var (projection, maxZ) = client.SendWithData("CAM", "GetMaxProjection", new { ProjectionType = "Z", Left = 0, Top = 0, Width = 2, Height = 1 });
        AssertSuccess(projection);
        // Pixels are 16-bit, so pixel x starts at byte 2x of a plane.
        ushort Pixel(byte[] plane, int x) => BitConverter.ToUInt16(plane, x * 2);
        // Each pixel of the 2 by 1 region must equal its largest value over the three planes.
        Assert.Equal(new[] { 0, 1 }.Select(x => planes.Max(p => Pixel(p, x))), [Pixel(maxZ, 0), Pixel(maxZ, 1)]);

        // Left 500 plus width 20 reaches 520, past the 512-pixel edge.
        Assert.Equal("Crop region is outside the image bounds (512x512).",
            (string?)client.Send("CAM", "ImageGet", new { Left = 500, Top = 0, Width = 20, Height = 20 })["ErrorMessage"]);
    }

    [Fact]
    public void FailedAcquisitionLeavesCameraReadyForTheNext()
    {
        using var microscope = StartMicroscope();
        var camera = microscope.Get<CameraComponent>().Device;
        // Turns on autosave for the default storage profile; the first Acquire below passes
        // canSave true and fails in the image writer.
        camera.StorageSettings.GetItem("Default")!.Autosave = true;
        Assert.Null(camera.Set("Full", "Default").Error);

        // The writer refuses after the camera is armed.
        var jetraw = new ImageWriter(microscope.SettingsDirectory, ImageFormat.OMETiffStack, CompressionMethod.Jetraw);
        // Jetraw reports itself not installed, so initializing this writer fails.
        Assert.StartsWith("Failed to initialize image writer: Jetraw", Acquire(camera, Parameters(jetraw), canSave: true));
        // The same writer without saving succeeds, showing the failed run left the camera ready.
        Assert.Null(Acquire(camera, Parameters(jetraw), canSave: false));

        // A task the device does not run (disconnected) ends AcquireStart with its error.
        Assert.Null(camera.Disconnect().Error);
        Assert.Equal("Device is disconnected.", Acquire(camera, Parameters(jetraw)));
    }
}
