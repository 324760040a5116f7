/*
 * Compression choices for stored images; ImageFormatExtensions lists those per format.
 */
namespace ImageIO.Models;

public enum CompressionMethod
{
    Lzw,
    Jetraw
}
