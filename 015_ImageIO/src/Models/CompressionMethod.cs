namespace ImageIO.Models;

public enum CompressionMethod
{
    None,
    Lzw,
    Jetraw
}
