using ImageIO.Models;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders;

/// <summary>
/// Serves the images of the acquisition in the buffer from memory, and any other image (another
/// time point, position or tile, or a plane no longer held) from the reader of the saved files.
/// </summary>
public class ImageBufferAwareProvider(ImageBuffer.ImageBuffer buffer, IImageReader? reader) : IImageProvider
{
    public ImageMetadata? GetImageMetadata(DatasetPosition position)
    {
        ImageMetadata? metadata = buffer.Metadata;
        return IsInBuffer(metadata, position) ? metadata : reader?.GetImageMetadata(position);
    }

    /// <summary>
    /// A task whose Data is the plane's bytes (width × height × bytes per pixel).
    /// </summary>
    public ITask? GetImage(DatasetPosition position)
    {
        if (IsInBuffer(buffer.Metadata, position))
        {
            byte[]? image = buffer.GetImage(position.Channel, position.View - 1, position.Plane);
            if (image is not null) return new ImageTask(_ => new TaskResult(true, Data: image));
        }

        return reader?.GetImage(position);
    }

    /// <summary>
    /// A max projection key gives a provider of that projection; any other key the reader's data.
    /// </summary>
    public object? GetOptionalData(string key)
    {
        if (MaxProjectionUtils.MaxProjectionKeys.Contains(key))
        {
            return buffer.GetOptionalData(key) is ImageBuffer.ImageBuffer projection ? new ImageBufferAwareProvider(projection, null) : null;
        }

        return reader?.GetOptionalData(key);
    }

    /// <summary>
    /// A position naming neither settings profile nor position addresses the stack in the buffer.
    /// </summary>
    private static bool IsInBuffer(ImageMetadata? metadata, DatasetPosition position) => metadata is not null
        && (position.SettingsProfile is null && position.Position is null || metadata.TimePoint == position.TimePoint && metadata.SettingsProfile == position.SettingsProfile
        && metadata.Position == position.Position && metadata.TileId.Equals(position.TileId));
}
