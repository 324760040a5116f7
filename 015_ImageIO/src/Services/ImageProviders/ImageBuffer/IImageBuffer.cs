using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.ImageBuffer;

/// <summary>
/// Planes of one acquisition, per channel and view, as a writer or a provider reads them.
/// </summary>
public interface IImageBuffer
{
    ImageMetadata? Metadata { get; }

    /// <summary>
    /// The index-th image written since Initialize (0-based, in the order of arrival), or null
    /// while it has not arrived yet.
    /// </summary>
    (int Channel, int View, int Plane)? GetWrittenImage(int index);

    /// <summary>
    /// A copy of the plane (1-based) of the channel (0-based) and view (0-based), or null when
    /// the buffer does not hold it (not written yet, or overwritten).
    /// </summary>
    byte[]? GetImage(int channel, int view, int plane);
}
