using ImageIO.Models;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders;

/// <summary>
/// Serves the images of a dataset to the viewer and to the image commands. A position naming no
/// settings profile and no position (the viewer's default) addresses the stack the provider holds
/// now.
/// </summary>
public interface IImageProvider
{
    /// <summary>
    /// Metadata of the stack holding the image, or null when the provider has no such image.
    /// </summary>
    ImageMetadata? GetImageMetadata(DatasetPosition position);

    /// <summary>
    /// A task to run on the task orchestrator, whose result Data is the image's raw bytes
    /// (Width x Height x BytesPerPixel, rows top to bottom), or null when there is no such image.
    /// </summary>
    ITask? GetImage(DatasetPosition position);

    /// <summary>
    /// Extra data by key; "MaxX", "MaxY" and "MaxZ" give the max projections as IImageProvider.
    /// Null when the provider has none.
    /// </summary>
    object? GetOptionalData(string key);
}
