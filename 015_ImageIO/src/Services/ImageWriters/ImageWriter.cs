/*
 * Turns the images arriving in an image buffer into write tasks for one acquisition or projection.
 * InitializeWriting checks the buffer and settings, counts the images to expect, creates the time
 * point folder and stores a factory. Each enumeration of Tasks then waits for the buffer's images
 * in the order it reports them written and yields one task per image, which fetches the bytes only
 * when run. For OMETiffStack the tasks of one enumeration share the open stack files, so pages
 * land in the order the tasks run, and the files are disposed when that enumeration ends.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using BitMiracle.LibTiff.Classic;
using Hjg.Pngcs;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageBuffer;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageWriters;

/// <summary>
/// Saves 16-bit gray images under a directory (see ImageFileNames): Png, one file per plane, or
/// OMETiffStack, one multi-page LZW-compressed OME-TIFF per stack.
/// </summary>
public class ImageWriter(string directory, ImageFormat format, CompressionMethod compression) : IImageWriter
{
    /// <summary>
    /// Null until InitializeWriting succeeds; it is reset first, so a failed call leaves Tasks
    /// empty.
    /// </summary>
    private Func<CancellationToken, IAsyncEnumerable<ITask>>? _tasks;

    /// <summary>
    /// Each read of Tasks starts a new enumeration with its own set of stack files.
    /// </summary>
    public IAsyncEnumerable<ITask> Tasks => _tasks?.Invoke(default) ?? AsyncEnumerable.Empty<ITask>();

    public string? InitializeWriting(IImageBuffer? buffer, int timePoint, string settingsProfile, string position,
        IImmutableList<int> channelsUsed, IImmutableList<string> optionalData, string? projectionKey, bool overwrite)
    {
        _tasks = null;
        ImageMetadata? metadata = buffer?.Metadata;
        if (buffer is null || metadata is null) return "There is no image to write.";
        if (format != ImageFormat.Png && format != ImageFormat.OMETiffStack) return $"Images cannot be saved as {format}.";
        if (compression == CompressionMethod.Jetraw) return "Jetraw compression is not available: the Jetraw library is not installed.";

        // Example: 10 planes, channelsUsed [0, 1, 0] and 2 views give 10 × 3 × 2 = 60 images; as a
        // projection, 2 distinct channels × 2 views give 4.
        ImageSize size = metadata.ImageSize;
        // A projection holds one image per channel used and view; an acquisition one per plane of
        // each stack step and view.
        int count = (projectionKey is null ? size.Planes * channelsUsed.Count : channelsUsed.Distinct().Count()) * size.Views;
        try
        {
            // Every image of the acquisition shares the time point folder, so any channel, view
            // and plane yield the directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(GetPath(metadata, 0, 0, 1, projectionKey))!);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        _tasks = ct => GetTasks(buffer, metadata, count, projectionKey, overwrite, ct);
        return null;
    }

    private string GetPath(ImageMetadata metadata, int channel, int view, int plane, string? projectionKey) =>
        ImageFileNames.GetPath(directory, format, metadata.TimePoint, metadata.SettingsProfile, metadata.Position,
            metadata.TileId, channel, view, plane, projectionKey);

    private async IAsyncEnumerable<ITask> GetTasks(IImageBuffer buffer, ImageMetadata metadata, int count, string? projectionKey,
        bool overwrite, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var stacks = new Dictionary<(int Channel, int View), Tiff>();
        try
        {
            for (int i = 0; i < count; i++)
            {
                (int Channel, int View, int Plane)? image;
                // GetWrittenImage(i) stays null until the i-th image has arrived; it is polled
                // every 5 ms, and the token cancels the wait.
                while ((image = buffer.GetWrittenImage(i)) is null)
                {
                    await Task.Delay(5, cancellationToken);
                }

                (int channel, int view, int plane) = image.Value;
                string path = GetPath(metadata, channel, view, plane, projectionKey);
                yield return new ImageTask(_ =>
                {
                    // The bytes are read when the task runs, not when it is yielded, so the buffer
                    // may have dropped the image by then.
                    byte[]? data = buffer.GetImage(channel, view, plane);
                    if (data is null) return new TaskResult(false, $"Image {path} (plane {plane}) is no longer in the buffer.");

                    return format == ImageFormat.Png
                        ? WritePng(path, data, metadata.ImageSize, overwrite)
                        : WriteTiffPage(stacks, path, data, metadata, channel, view, overwrite);
                });
            }
        }
        finally
        {
            foreach (Tiff tiff in stacks.Values) tiff.Dispose();
        }
    }

    private static TaskResult WritePng(string path, byte[] data, ImageSize size, bool overwrite)
    {
        if (!overwrite && File.Exists(path)) return new TaskResult(false, $"File {path} already exists.");

        // The image is 16-bit grayscale, without alpha or palette.
        var info = new ImageInfo(size.Width, size.Height, 16, false, true, false);
        PngWriter png = FileHelper.CreatePngWriter(path, info, true);
        var line = new ImageLine(info);
        for (int row = 0; row < size.Height; row++)
        {
            for (int column = 0; column < size.Width; column++)
            {
                // This is the same byte layout that ImageReader.ReadPng reads back.
                line.Scanline[column] = BitConverter.ToUInt16(data, (row * size.Width + column) * 2);
            }
            png.WriteRow(line, row);
        }
        png.End();

        return new TaskResult(true);
    }

    /// <summary>
    /// Appends the plane as the next page of the stack's file, opened (with the OME-XML that
    /// describes the stack in its first page) when the stack's first plane comes.
    /// </summary>
    private static TaskResult WriteTiffPage(Dictionary<(int, int), Tiff> stacks, string path, byte[] data, ImageMetadata metadata,
        int channel, int view, bool overwrite)
    {
        ImageSize size = metadata.ImageSize;
        // A stack's file is opened by its first page and kept in stacks for the later planes of
        // the same channel and view.
        bool isFirstPage = !stacks.TryGetValue((channel, view), out Tiff? tiff);
        if (isFirstPage)
        {
            if (!overwrite && File.Exists(path)) return new TaskResult(false, $"File {path} already exists.");

            tiff = Tiff.Open(path, "w");
            if (tiff is null) return new TaskResult(false, $"File {path} cannot be written.");
            stacks[(channel, view)] = tiff;
        }

        // Each page is its own TIFF directory, so every tag is set again for each page.
        tiff!.SetField(TiffTag.IMAGEWIDTH, size.Width);
        tiff.SetField(TiffTag.IMAGELENGTH, size.Height);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        // There is one strip per page, so strip 0 takes the whole plane.
        tiff.SetField(TiffTag.ROWSPERSTRIP, size.Height);
        tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
        tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
        // The OME-XML goes in the first page only and describes the whole stack.
        if (isFirstPage) tiff.SetField(TiffTag.IMAGEDESCRIPTION, GetOmeXml(metadata, channel));

        // WriteDirectory closes this page so that the next call starts a new one; a page's index
        // matches its plane only when the stack's tasks run in plane order.
        if (tiff.WriteEncodedStrip(0, data, data.Length) < 0 || !tiff.WriteDirectory())
        {
            return new TaskResult(false, $"File {path} cannot be written.");
        }

        return new TaskResult(true);
    }

    private static string GetOmeXml(ImageMetadata metadata, int channel)
    {
        ImageSize size = metadata.ImageSize;
        // A channel beyond the names list gets an empty name, and the name is escaped for the XML
        // attribute.
        string name = SecurityElement.Escape(channel < metadata.ChannelNames.Count ? metadata.ChannelNames[channel] : "");
        string sizeZ = metadata.VoxelZSize is null ? "" : $" PhysicalSizeZ=\"{metadata.VoxelZSize}\"";
        // SizeC and SizeT are 1 because each file holds one channel and view at one time point;
        // PhysicalSizeZ appears only when the Z voxel size is known.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
            + "<OME xmlns=\"http://www.openmicroscopy.org/Schemas/OME/2016-06\">"
            + $"<Image ID=\"Image:0\"><AcquisitionDate>{metadata.AcquisitionDateTime:yyyy-MM-ddTHH:mm:ss}</AcquisitionDate>"
            + $"<Pixels ID=\"Pixels:0\" DimensionOrder=\"XYZCT\" Type=\"uint16\" SizeX=\"{size.Width}\" SizeY=\"{size.Height}\" SizeZ=\"{size.Planes}\" SizeC=\"1\" SizeT=\"1\""
            + $" PhysicalSizeX=\"{metadata.VoxelXSize}\" PhysicalSizeY=\"{metadata.VoxelYSize}\"{sizeZ}>"
            + $"<Channel ID=\"Channel:0:0\" Name=\"{name}\" SamplesPerPixel=\"1\"/><TiffData/></Pixels></Image></OME>";
    }
}
