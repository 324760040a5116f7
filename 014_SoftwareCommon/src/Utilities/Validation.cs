namespace SoftwareCommon.Utilities;

public static class Validation
{
    // Characters Windows refuses in file names, checked the same on every system.
    private static readonly char[] InvalidFileNameChars = ['"', '<', '>', '|', ':', '*', '?', '\\', '/', .. Enumerable.Range(0, 32).Select(i => (char)i)];

    public static bool IsValidFileName(string name) => name.Length > 0 && name.IndexOfAny(InvalidFileNameChars) < 0;
}
