namespace ImageIO.Utilities;

public static class MaxProjectionUtils
{
    /// <summary>
    /// Keys of the maximum intensity projections along X, Y and Z that an image buffer offers
    /// through GetOptionalData.
    /// </summary>
    public static IEnumerable<string> MaxProjectionKeys { get; } = ["MaxX", "MaxY", "MaxZ"];
}
