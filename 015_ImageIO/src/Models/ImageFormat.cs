namespace ImageIO.Models;

/// <summary>
/// Storage format of acquired images. Stored by name in the storage settings.
/// </summary>
public enum ImageFormat
{
    /// <summary>One 16-bit grey PNG file per plane.</summary>
    Png,

    /// <summary>One multi-page 16-bit OME-TIFF file per stack.</summary>
    OMETiffStack
}
