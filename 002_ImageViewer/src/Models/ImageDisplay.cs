using ImageIO.Models;
using ImageIO.Services.ImageProviders;

namespace ImageViewer.Models;

/// <summary>
/// One display: the provider it reads from, the dataset position it shows and the display
/// settings (contrast and colour) kept per channel. The camera writes it from its device thread
/// and the view model reads it on the UI thread, so every member locks.
/// </summary>
public class ImageDisplay
{
    private readonly object _objectLock = new();
    private readonly Dictionary<int, (int Min, int Max)> _channelContrasts = [];
    private readonly Dictionary<int, ImageColor> _channelColors = [];
    private IImageProvider? _provider;
    private DatasetPosition _datasetPosition = DefaultDatasetPosition;

    /// <summary>
    /// Plane 1 of view 1, channel 0, naming no settings profile or position: the stack the
    /// provider holds now.
    /// </summary>
    public static DatasetPosition DefaultDatasetPosition { get; } = new(0, null, null, default, 1, 1, 0);

    public IImageProvider? Provider
    {
        get { lock (_objectLock) return _provider; }
        set { lock (_objectLock) _provider = value; }
    }

    public DatasetPosition DatasetPosition
    {
        get { lock (_objectLock) return _datasetPosition; }
        set { lock (_objectLock) _datasetPosition = value; }
    }

    public void ResetChannelDisplaySettingsCache()
    {
        lock (_objectLock)
        {
            _channelContrasts.Clear();
            _channelColors.Clear();
        }
    }

    public void ResetChannelColorCache()
    {
        lock (_objectLock) _channelColors.Clear();
    }

    /// <summary>
    /// A channel's contrast limits are the darkest and brightest pixels of its first image shown
    /// after a reset; its colour is the metadata's channel colour (white without one). Both are
    /// kept until the next reset. The image holds 16-bit little-endian pixels.
    /// </summary>
    public (int Min, int Max, ImageColor Color) GetChannelDisplaySettings(int channel, ImageMetadata metadata, byte[] image)
    {
        lock (_objectLock)
        {
            if (!_channelContrasts.TryGetValue(channel, out var contrast))
            {
                int min = ushort.MaxValue, max = 0;
                for (int i = 0; i + 1 < image.Length; i += 2)
                {
                    int value = image[i] | (image[i + 1] << 8);
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                }

                contrast = _channelContrasts[channel] = (Math.Min(min, max), max);
            }

            if (!_channelColors.TryGetValue(channel, out var color))
            {
                color = _channelColors[channel] = channel < metadata.ChannelColors.Count
                    ? metadata.ChannelColors[channel] : new ImageColor(255, 255, 255);
            }

            return (contrast.Min, contrast.Max, color);
        }
    }
}
