// Stand-in for Dotphoton's DPCore library (native, with its P/Invoke wrapper), which cannot be had
// here. Only the members the camera calls. It behaves as "library not installed": IsLibraryInstalled
// answers false, so no Jetraw identifier is ever loaded and Jetraw compression is not offered.
using System.Collections.Immutable;

namespace ImageIO.Utilities.Jetraw;

public static class DPCore
{
    public static bool IsLibraryInstalled() => false;

    public static void dpcore_init()
    {
    }

    /// <summary>
    /// Fills the identifiers of the installed camera calibrations; none are installed.
    /// </summary>
    public static string? GetAvailableIdentifiers(ref IImmutableList<string> identifiers)
    {
        identifiers = ImmutableList<string>.Empty;
        return "The DPCore library is not installed.";
    }
}
