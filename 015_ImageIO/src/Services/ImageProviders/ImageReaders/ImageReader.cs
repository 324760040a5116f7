/*
 * Reads back the images ImageWriter saved under one directory, finding each file through
 * ImageFileNames from a dataset position. InitializeReading only records the directory and the
 * buffer, and the buffer's metadata supplies the image geometry for every answer. Each call checks
 * whether the file exists, and the decoding itself is deferred into the returned ImageTask.
 */
using System.IO;
using BitMiracle.LibTiff.Classic;
using Hjg.Pngcs;
using ImageIO.Models;
using ImageIO.Services.ImageWriters;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;

namespace ImageIO.Services.ImageProviders.ImageReaders;

/// <summary>
/// Reads the 16-bit gray PNG planes or OME-TIFF stack pages that ImageWriter saves.
/// </summary>
public class ImageReader(ImageFormat format) : IImageReader
{
    private string _directory = "";
    private ImageBuffer.ImageBuffer? _buffer;

    public string? InitializeReading(string directory, bool watch, ILogManager logManager, object? options, ImageBuffer.ImageBuffer buffer)
    {
        _directory = directory;
        _buffer = buffer;
        return null;
    }

    public ImageMetadata? GetImageMetadata(DatasetPosition position)
    {
        ImageMetadata? metadata = _buffer?.Metadata;
        // Null when no buffer is set or the file for this position is absent: for PNG that is the
        // plane's file, for TIFF the stack's file.
        if (metadata is null || !File.Exists(GetPath(position))) return null;

        return metadata with { TimePoint = position.TimePoint, SettingsProfile = position.SettingsProfile, Position = position.Position, TileId = position.TileId };
    }

    public ITask? GetImage(DatasetPosition position)
    {
        string path = GetPath(position);
        if (!File.Exists(path)) return null;

        return new ImageTask(_ => format == ImageFormat.Png ? ReadPng(path) : ReadTiffPage(path, position.Plane));
    }

    public object? GetOptionalData(string key) => null;

    /// <summary>
    /// DatasetPosition counts views from 1 while ImageFileNames takes a 0-based view, hence View -
    /// 1; no projection key is passed, so only acquisition files are found.
    /// </summary>
    private string GetPath(DatasetPosition position) => ImageFileNames.GetPath(_directory, format, position.TimePoint,
        position.SettingsProfile, position.Position, position.TileId, position.Channel, position.View - 1, position.Plane, null);

    private static TaskResult ReadPng(string path)
    {
        PngReader png = FileHelper.CreatePngReader(path);
        try
        {
            ImageInfo info = png.ImgInfo;
            byte[] data = new byte[info.Cols * info.Rows * 2];
            for (int row = 0; row < info.Rows; row++)
            {
                int[] line = png.ReadRowInt(row).Scanline;
                for (int column = 0; column < info.Cols; column++)
                {
                    // Each pixel takes two bytes, in BitConverter's byte order, at (row × width +
                    // column) × 2, so row 1, column 2 of a 10-pixel-wide image lands at byte 24.
                    BitConverter.TryWriteBytes(data.AsSpan((row * info.Cols + column) * 2), (ushort)line[column]);
                }
            }

            return new TaskResult(true, Data: data);
        }
        finally
        {
            // Calling End in finally releases the file even when a row read throws.
            png.End();
        }
    }

    private static TaskResult ReadTiffPage(string path, int plane)
    {
        using Tiff? tiff = Tiff.Open(path, "r");
        // TIFF pages are counted from 0 and planes from 1, so plane 3 is directory 2.
        if (tiff is null || !tiff.SetDirectory((short)(plane - 1))) return new TaskResult(false, $"Plane {plane} of {path} cannot be read.");

        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        byte[] data = new byte[width * height * 2];
        int offset = 0;
        for (int strip = 0; strip < tiff.NumberOfStrips(); strip++)
        {
            offset += tiff.ReadEncodedStrip(strip, data, offset, -1);
        }

        return new TaskResult(true, Data: data);
    }
}
