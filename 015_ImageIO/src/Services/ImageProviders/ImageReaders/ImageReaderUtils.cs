using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.ImageReaders;

public static class ImageReaderUtils
{
    /// <summary>
    /// A reader of the files an image writer saves in the format, null for a format it cannot read.
    /// </summary>
    public static IImageReader? GetReader(ImageFormat format) =>
        format is ImageFormat.Png or ImageFormat.OMETiffStack ? new ImageReader(format) : null;
}
