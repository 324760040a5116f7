using System.IO;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Remembers that the user accepted the End User Licence Agreement, in a file under the local
/// application data folder. Only the user's own acceptance writes it.
/// </summary>
public static class EULAUtils
{
    private static readonly string AcceptanceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrinor Microsystems", "Cyvonex", "eula_accepted.txt");

    public static bool IsEULAAccepted() => File.Exists(AcceptanceFile);

    public static void RememberEULAAccepted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AcceptanceFile)!);
        File.WriteAllText(AcceptanceFile, $"Accepted {DateTime.UtcNow:O}");
    }
}
