// Stand-in for Dotphoton's Jetraw compression library (native, with its P/Invoke wrapper), which
// cannot be had here. Only the members the camera calls. It behaves as "library not installed":
// IsLibraryInstalled answers false and no licence is found, so Jetraw compression is not offered.
namespace ImageIO.Utilities.Jetraw;

public static class Jetraw
{
    public static bool IsLibraryInstalled() => false;

    public static bool CheckLicense() => false;
}
