using System.Reflection;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageViewer;
using ImageViewer.UI;
using ImageViewer.UI.PositionExtension;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using StageXYZ;

namespace MicroscopeControl.Tests;

public class ImageViewerTests
{
    // A 100 x 80 image of 0.5 µm pixels in a stack of 5 planes 2 µm apart, taken at stage (100, 200, 30).
    private static readonly ImageMetadata Metadata = new()
    {
        VoxelXSize = 0.5,
        VoxelYSize = 0.5,
        VoxelZSize = 2,
        Coordinates = new Vector3D(100, 200, 30),
        ImageSize = new ImageSize { Width = 100, Height = 80, Planes = 5, Channels = 1, Views = 2, BytesPerPixel = 2 }
    };

    /// <summary>
    /// Stands for the camera's provider: every pixel of a view's image holds the view number.
    /// </summary>
    private sealed class TestImageProvider : IImageProvider
    {
        public ImageMetadata? GetImageMetadata(DatasetPosition position) => Metadata;

        public ITask? GetImage(DatasetPosition position) => new ImageTask(_ => new TaskResult(true, Data: Image(position.View)));

        public object? GetOptionalData(string key) => null;
    }

    private static byte[] Image(int value) => Enumerable.Range(0, 100 * 80 * 2).Select(i => (byte)(i % 2 == 0 ? value : 0)).ToArray();

    private static TestMicroscope StartViewer(out ImageViewerViewModel viewer)
    {
        var microscope = TestMicroscope.Start(typeof(StageXYZComponent), typeof(ImageViewerComponent));
        var model = microscope.Get<ImageViewerComponent>().ImageViewer;
        model.SetAllDisplayProvider(new TestImageProvider());
        viewer = new ImageViewerViewModel(model, microscope.Services);
        viewer.Update();
        return microscope;
    }

    [Fact]
    public void ImageFromProviderReachesEachDisplay()
    {
        using var microscope = StartViewer(out var viewer);
        foreach (var display in viewer.Displays)
        {
            Assert.Equal(Image(1), display.Image);
            Assert.Same(Metadata, display.Metadata);
            Assert.Equal(new Vector2I(100, 80), display.ViewTransform.ImageSize);
        }

        // View 2 on the selected display (the DisplayedViewSet command) shows on the next update, with
        // the contrast kept from the first image until the display settings are reset for a new series.
        var model = microscope.Get<ImageViewerComponent>().ImageViewer;
        model.SelectedDisplay!.DatasetPosition = model.SelectedDisplay.DatasetPosition with { View = 2 };
        viewer.Update();
        Assert.Equal(Image(2), viewer.Displays[0].Image);
        Assert.Equal((1, 1), (viewer.Displays[0].ContrastMin, viewer.Displays[0].ContrastMax));

        model.SelectedDisplay.ResetChannelDisplaySettingsCache();
        model.SetAllDisplayProvider(new TestImageProvider());
        viewer.Update();
        Assert.Equal((2, 2), (viewer.Displays[0].ContrastMin, viewer.Displays[0].ContrastMax));
    }

    [Fact]
    public void ImagePointConvertsToStageCoordinatesAndBack()
    {
        using var microscope = StartViewer(out var viewer);
        var display = viewer.Displays[0];

        // Pixel (60, 30) is 5 µm right of and 5 µm above the centre; plane 1 lies 4 µm beyond the stack centre.
        Vector3D stage = display.ImageCoordsToStageCoords(Tuple.Create(60.0, 30.0))!.Value;
        Assert.Equal(new Vector3D(95, 205, 34), stage);
        Assert.Equal(new Vector2D(60, 30), display.PhysicalOffsetToImageCoords(new Vector2D(100 - stage.X, 200 - stage.Y)));

        Assert.Null(display.ImageCoordsToStageCoords(Tuple.Create(100.0, 30.0)));
        Assert.Null(display.ImageCoordsToStageCoords(null));
    }

    [Fact]
    public void PositionOverlayAddsStagePositionAtImagePoint()
    {
        using var microscope = StartViewer(out var viewer);
        var stage = microscope.Get<StageXYZComponent>().Device;
        var overlay = new PositionExtensionViewModel(stage).CreateNewOverlay(viewer.Displays[0]);

        // PrepareCommands takes a WPF Point, which the test process cannot load: the stage point it
        // keeps for the menu is set as it would set it for the mouse at pixel (60, 30).
        typeof(PositionOverlayViewModel).GetField("_mouseStageCoords", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(overlay, viewer.Displays[0].ImageCoordsToStageCoords(Tuple.Create(60.0, 30.0)));
        overlay.AddNewPositionCommand.Execute(null);

        var added = stage.PositionSettings.GetItems().Last();
        Assert.Equal((95.0, 205.0, 34.0), (added.PositionX, added.PositionY, added.PositionZ));
    }
}
