using SoftwareCommon.Services.LogManager;

namespace ImageIO.Services.ImageProviders.ImageReaders;

/// <summary>
/// Serves images saved by an image writer.
/// </summary>
public interface IImageReader : IImageProvider
{
    /// <summary>
    /// Reads from the directory the writer saved to; images have the geometry of the acquisition
    /// in the buffer. Files are looked up at each read, so the flag asks for nothing more here.
    /// Returns null on success, or an error text.
    /// </summary>
    string? InitializeReading(string directory, bool watch, ILogManager logManager, object? options, ImageBuffer.ImageBuffer buffer);
}
