using System.Collections.Immutable;

namespace ImageIO.Models;

public static class ImageFormatExtensions
{
    /// <summary>
    /// The formats an acquisition can be saved in.
    /// </summary>
    public static IEnumerable<ImageFormat> GetStorableFormats() => [ImageFormat.Png, ImageFormat.OMETiffStack];

    /// <summary>
    /// PNG planes are always deflated (Lzw stands for the format's own lossless compression); an
    /// OME-TIFF stack is LZW or Jetraw compressed.
    /// </summary>
    public static IImmutableList<CompressionMethod> GetSupportedCompressionMethods(this ImageFormat format) => format switch
    {
        ImageFormat.OMETiffStack => [CompressionMethod.Lzw, CompressionMethod.Jetraw],
        _ => [CompressionMethod.Lzw]
    };
}
