/*
 * Saves a three-plane 16-bit stack through ImageWriter as PNG and as an OME-TIFF stack, then
 * checks that each plane reads back byte for byte. FilledBuffer fills an ImageBuffer from pinned
 * arrays the way a driver does. Save sets up the writer and runs its tasks on a TaskRunner. The
 * tests read the files back either through ImageReaderUtils readers or directly with LibTiff. Time
 * point 2, profile "S1" and position "P1" must match across Metadata, InitializeWriting and the
 * DatasetPosition used on read.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageWriters;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.TaskOrchestrator;

namespace MicroscopeControl.Tests;

public class ImageWriterTests
{
    /// <summary>
    /// Each plane is 6 × 4 pixels of 2 bytes, which is 48 bytes per plane with a row stride of 12.
    /// </summary>
    private const int Width = 6, Height = 4, Planes = 3;

    /// <summary>
    /// A property with an initializer builds a new object on each read, so no buffer shares a
    /// metadata instance with another.
    /// </summary>
    private static ImageMetadata Metadata => new()
    {
        TimePoint = 2,
        SettingsProfile = "S1",
        Position = "P1",
        ImageSize = new ImageSize { Width = Width, Height = Height, Planes = Planes, Channels = 1, Views = 1, BytesPerPixel = 2 },
        ChannelNames = ["488"],
        IsChannelAvailable = [true]
    };

    /// <summary>
    /// A buffer holding a stack of channel 0, view 1, filled as a camera driver does.
    /// </summary>
    private static (ImageBuffer Buffer, byte[][] Planes) FilledBuffer()
    {
        var buffer = new ImageBuffer(10, 1, 1, 16, 16, 100, 2);
        buffer.Initialize(Metadata, true, false, true, false);
        // The fixed seed gives the same pixel data on every run.
        var random = new Random(7);
        var planes = new byte[Planes][];
        for (int p = 0; p < Planes; p++)
        {
            // The assignment inside the call keeps each plane so it can be compared after the
            // read-back.
            random.NextBytes(planes[p] = new byte[Width * Height * 2]);
            // Pinning stops the garbage collector from moving the array while WriteImage reads
            // through the raw pointer; the handle is freed right after.
            var handle = GCHandle.Alloc(planes[p], GCHandleType.Pinned);
            // A null result means no error; the three calls fill the planes in order, as the
            // read-back of plane p against planes[p - 1] shows.
            Assert.Null(buffer.WriteImage(0, 0, handle.AddrOfPinnedObject(), Width * 2, false));
            handle.Free();
        }

        return (buffer, planes);
    }

    private static void Save(MicroscopeAppServices services, IImageWriter writer, ImageBuffer buffer)
    {
        // The time point, profile and position match Metadata, so the writer finds the stack that
        // FilledBuffer wrote.
        Assert.Null(writer.InitializeWriting(buffer, 2, "S1", "P1", [0], ["Histograms"], null, false));
        using var runner = new TaskRunner("Image saver", writer.Tasks, services, TaskPriority.High);
        runner.Start();
        // WaitForCompletion returns false if the tasks have not finished within 10 s.
        Assert.True(runner.WaitForCompletion(10_000, default));
        Assert.Null(runner.Error);
    }

    [Theory]
    [InlineData(ImageFormat.Png)]
    [InlineData(ImageFormat.OMETiffStack)]
    public void SavedStackReadsBackWithSamePixels(ImageFormat format)
    {
        using var microscope = TestMicroscope.Start();
        string directory = Path.Combine(microscope.SettingsDirectory, "..", "Images");
        var (buffer, planes) = FilledBuffer();
        Save(microscope.Services, new ImageWriter(directory, format, CompressionMethod.Lzw), buffer);

        var reader = ImageReaderUtils.GetReader(format)!;
        Assert.Null(reader.InitializeReading(directory, false, microscope.Services.LogManager, null, buffer));
        // Plane numbers in DatasetPosition start at 1.
        for (int p = 1; p <= Planes; p++)
        {
            var task = reader.GetImage(new DatasetPosition(2, "S1", "P1", default, p, 1, 0))!;
            Assert.Equal(planes[p - 1], (byte[])task.Execute(default).Data!);
        }
    }

    [Fact]
    public void TiffStackIsOneLzwFileOfAllPlanes()
    {
        using var microscope = TestMicroscope.Start();
        string directory = Path.Combine(microscope.SettingsDirectory, "..", "Images");
        var (buffer, planes) = FilledBuffer();
        Save(microscope.Services, new ImageWriter(directory, ImageFormat.OMETiffStack, CompressionMethod.Lzw), buffer);

        // Single fails the test unless the writer made exactly one .ome.tif file anywhere under
        // the directory.
        using var tiff = Tiff.Open(Directory.GetFiles(directory, "*.ome.tif", SearchOption.AllDirectories).Single(), "r");
        // The stack holds one TIFF directory per plane, so 3.
        Assert.Equal(Planes, tiff.NumberOfDirectories());
        Assert.Equal(Compression.LZW, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
        Assert.Contains("SizeZ=\"3\"", tiff.GetField(TiffTag.IMAGEDESCRIPTION)[0].ToString());
        // SetDirectory counts from 0, so this is the third plane.
        tiff.SetDirectory(2);
        var page = new byte[Width * Height * 2];
        // A size of -1 reads the whole strip; the check passes only if strip 0 holds all 48 bytes
        // of the page.
        tiff.ReadEncodedStrip(0, page, 0, -1);
        Assert.Equal(planes[2], page);

        // A second save of the same stack does not overwrite it.
        var again = new ImageWriter(directory, ImageFormat.OMETiffStack, CompressionMethod.Lzw);
        // Same time point, profile and position as the first save, so the second writer targets
        // the same file.
        Assert.Null(again.InitializeWriting(buffer, 2, "S1", "P1", [0], [], null, false));
        using var runner = new TaskRunner("Image saver", again.Tasks, microscope.Services, TaskPriority.High);
        runner.Start();
        // The wait result is not checked, because the error text is what the test expects.
        runner.WaitForCompletion(10_000, default);
        Assert.EndsWith("already exists.", runner.Error);
    }
}
