/*
 * Asks Windows whether a file's Authenticode signature is trusted. The path is marshalled into
 * unmanaged memory as WINTRUST_FILE_INFO, which WINTRUST_DATA points to. WinVerifyTrust runs with
 * no UI and no revocation checks. A second call with the close action releases the verification
 * state before the memory is freed.
 */
using System.Runtime.InteropServices;

namespace SoftwareCommon.Utilities;

public static class SignatureChecker
{
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    /// <summary>
    /// True when the file carries an Authenticode signature that Windows trusts (WinVerifyTrust).
    /// False where no signature can be verified: on other systems, or when the check fails.
    /// </summary>
    public static bool IsFileSignedAndTrusted(string file)
    {
        if (!OperatingSystem.IsWindows()) return false;

        // cbStruct tells the API which size of structure it is given.
        var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = file };
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // The block is freshly allocated, so there is no old content to free. The path string
            // is copied to its own unmanaged buffer.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPointer,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The verify call leaves state behind that a close call releases.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // Only a zero result counts as trusted; any other code gives false. The close call's
            // result is ignored.
            return result == 0;
        }
        finally
        {
            // Frees the unmanaged path copy made by StructureToPtr; the block itself is released
            // after it.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Unicode marshals pcwszFilePath as a wide-string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and sizes must match the native structure; hWVTStateData receives the state that
    /// the close call releases.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
