using System.Collections.Immutable;
using ImageIO.Services.ImageProviders.ImageBuffer;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageWriters;

/// <summary>
/// Saves the images of an image buffer, one acquisition (or one of its projections) at a time.
/// </summary>
public interface IImageWriter
{
    /// <summary>
    /// Prepares saving the images the buffer receives for the time point, settings profile and
    /// position: channelsUsed lists the channel of each stack step, projectionKey names the
    /// projection the buffer holds (null for the acquisition itself). Optional data a format
    /// cannot hold is not written. Returns null on success, or an error text.
    /// </summary>
    string? InitializeWriting(IImageBuffer? buffer, int timePoint, string settingsProfile, string position,
        IImmutableList<int> channelsUsed, IImmutableList<string> optionalData, string? projectionKey, bool overwrite);

    /// <summary>
    /// One task per image, each given once its image has arrived in the buffer; the stream ends
    /// when every image of the acquisition has been given.
    /// </summary>
    IAsyncEnumerable<ITask> Tasks { get; }
}
