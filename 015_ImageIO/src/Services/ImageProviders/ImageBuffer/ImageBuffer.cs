using System.Runtime.InteropServices;
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.ImageBuffer;

/// <summary>
/// Holds the latest planes of an acquisition in memory: for each channel and view a ring of
/// bufferLength planes, each plane number counted by the buffer itself as images arrive. It also
/// keeps the maximum intensity projections of the current stack along X, Y and Z (as image
/// buffers of one plane, through GetOptionalData).
/// </summary>
public class ImageBuffer : IImageBuffer
{
    private readonly object _lock = new();
    private readonly int _bufferLength;
    private readonly int _channels;
    private readonly int _views;
    private readonly int _width;
    private readonly int _height;
    private readonly int _maxPlanes;
    private readonly int _bytesPerPixel;
    private readonly byte[]?[,,] _planes;
    private readonly int[,] _planeCounts;
    private readonly List<(int Channel, int View, int Plane)> _written = [];
    private Dictionary<string, ImageBuffer> _projections = [];
    private ImageMetadata? _metadata;

    /// <param name="width">Largest image width (the full sensor); each plane holds the metadata's size.</param>
    /// <param name="maxPlanes">Most planes one channel and view may receive in one acquisition.</param>
    public ImageBuffer(int bufferLength, int channels, int views, int width, int height, int maxPlanes, int bytesPerPixel)
    {
        _bufferLength = bufferLength;
        _channels = channels;
        _views = views;
        _width = width;
        _height = height;
        _maxPlanes = maxPlanes;
        _bytesPerPixel = bytesPerPixel;
        _planes = new byte[]?[channels, views, bufferLength];
        _planeCounts = new int[channels, views];
    }

    public ImageMetadata? Metadata
    {
        get { lock (_lock) return _metadata; }
    }

    /// <summary>
    /// Starts a new acquisition described by metadata: plane counts restart from 1 and the
    /// projections from black.
    /// </summary>
    public void Initialize(ImageMetadata metadata, bool isFirstImage, bool isLive, bool saveProjection, bool savePyramid)
    {
        ImageSize size = metadata.ImageSize;
        var projections = new Dictionary<string, ImageBuffer>();
        if (size.Width <= _width && size.Height <= _height)
        {
            projections["MaxZ"] = CreateProjection(metadata, size.Width, size.Height);
            projections["MaxY"] = CreateProjection(metadata, size.Width, size.Planes);
            projections["MaxX"] = CreateProjection(metadata, size.Planes, size.Height);
        }

        lock (_lock)
        {
            _metadata = metadata;
            Array.Clear(_planeCounts);
            _written.Clear();
            _projections = projections;
        }
    }

    /// <summary>
    /// Copies the next plane of the channel and view from src: metadata width × height pixels,
    /// starting at the offsets, rows srcRowBytes apart, the last row first when flipped.
    /// </summary>
    public string? WriteImage(int channel, int view, nint src, int srcRowBytes, bool flipVertically, int srcOffsetLeft = 0, int srcOffsetTop = 0)
    {
        ImageMetadata? metadata = Metadata;
        if (metadata is null) return "The image buffer is not initialized.";
        if (channel < 0 || channel >= _channels || view < 0 || view >= _views) return $"Channel {channel} or view {view} is outside the image buffer.";

        ImageSize size = metadata.ImageSize;
        if (size.Width > _width || size.Height > _height) return "The image is larger than the image buffer.";

        int plane;
        lock (_lock)
        {
            plane = _planeCounts[channel, view] + 1;
        }
        if (plane > _maxPlanes) return "The image buffer is full.";

        int rowBytes = size.Width * _bytesPerPixel;
        byte[] data = new byte[rowBytes * size.Height];
        for (int row = 0; row < size.Height; row++)
        {
            int srcRow = srcOffsetTop + (flipVertically ? size.Height - 1 - row : row);
            Marshal.Copy(src + srcRow * srcRowBytes + srcOffsetLeft * _bytesPerPixel, data, row * rowBytes, rowBytes);
        }

        lock (_lock)
        {
            if (_metadata != metadata) return "The image buffer was reinitialized during the acquisition.";

            UpdateProjections(data, channel, view, plane, size);
            _planes[channel, view, (plane - 1) % _bufferLength] = data;
            _planeCounts[channel, view] = plane;
            _written.Add((channel, view, plane));
        }

        return null;
    }

    public (int Channel, int View, int Plane)? GetWrittenImage(int index)
    {
        lock (_lock)
        {
            return index < _written.Count ? _written[index] : null;
        }
    }

    public byte[]? GetImage(int channel, int view, int plane)
    {
        lock (_lock)
        {
            if (channel < 0 || channel >= _channels || view < 0 || view >= _views) return null;

            int count = _planeCounts[channel, view];
            if (plane < 1 || plane > count || plane <= count - _bufferLength) return null;

            return (byte[])_planes[channel, view, (plane - 1) % _bufferLength]!.Clone();
        }
    }

    /// <summary>
    /// "MaxX", "MaxY" or "MaxZ" (see MaxProjectionUtils) give that projection as an image buffer;
    /// any other key gives null.
    /// </summary>
    public object? GetOptionalData(string key)
    {
        lock (_lock)
        {
            return _projections.GetValueOrDefault(key);
        }
    }

    /// <summary>
    /// A projection is an image buffer of one plane per channel and view whose planes count as
    /// written from the start, so a writer may save them once the stack is complete.
    /// </summary>
    private ImageBuffer CreateProjection(ImageMetadata metadata, int width, int height)
    {
        var projection = new ImageBuffer(1, _channels, _views, width, height, 1, _bytesPerPixel);
        ImageSize size = metadata.ImageSize with { Width = width, Height = height, Planes = 1 };
        projection._metadata = metadata with { ImageSize = size };
        for (int channel = 0; channel < _channels; channel++)
        {
            for (int view = 0; view < Math.Min(_views, size.Views); view++)
            {
                if (channel >= metadata.IsChannelAvailable.Count || !metadata.IsChannelAvailable[channel]) continue;

                projection._planes[channel, view, 0] = new byte[width * height * _bytesPerPixel];
                projection._planeCounts[channel, view] = 1;
                projection._written.Add((channel, view, 1));
            }
        }

        return projection;
    }

    /// <summary>
    /// Folds a new plane of 16-bit pixels into the three projections: MaxZ is width × height,
    /// MaxY width × planes (row = plane) and MaxX planes × height (column = plane).
    /// </summary>
    private void UpdateProjections(byte[] data, int channel, int view, int plane, ImageSize size)
    {
        byte[]? maxZ = _projections.GetValueOrDefault("MaxZ")?._planes[channel, view, 0];
        byte[]? maxY = _projections.GetValueOrDefault("MaxY")?._planes[channel, view, 0];
        byte[]? maxX = _projections.GetValueOrDefault("MaxX")?._planes[channel, view, 0];
        if (maxZ is null || maxY is null || maxX is null || plane > size.Planes || _bytesPerPixel != 2) return;

        Span<ushort> pixels = MemoryMarshal.Cast<byte, ushort>(data.AsSpan());
        Span<ushort> z = MemoryMarshal.Cast<byte, ushort>(maxZ.AsSpan());
        Span<ushort> y = MemoryMarshal.Cast<byte, ushort>(maxY.AsSpan());
        Span<ushort> x = MemoryMarshal.Cast<byte, ushort>(maxX.AsSpan());
        for (int row = 0; row < size.Height; row++)
        {
            for (int column = 0; column < size.Width; column++)
            {
                ushort value = pixels[row * size.Width + column];
                int zIndex = row * size.Width + column;
                int yIndex = (plane - 1) * size.Width + column;
                int xIndex = row * size.Planes + plane - 1;
                if (value > z[zIndex]) z[zIndex] = value;
                if (value > y[yIndex]) y[yIndex] = value;
                if (value > x[xIndex]) x[xIndex] = value;
            }
        }
    }
}
