using System.Diagnostics;
using System.Runtime.InteropServices;
using SoftwareCommon.Services.Prompt;

namespace SoftwareCommon.Utilities;

public static class SingleInstanceUtils
{
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Brings the main window of the instance already running to the front (Windows), or tells
    /// the user it runs when it has no window to show. Does nothing on other systems.
    /// </summary>
    public static void BringExistingProcessToFront(IPromptService promptService)
    {
        if (!OperatingSystem.IsWindows()) return;

        using var current = Process.GetCurrentProcess();
        var window = Process.GetProcessesByName(current.ProcessName)
            .Where(p => p.Id != current.Id)
            .Select(p => p.MainWindowHandle)
            .FirstOrDefault(h => h != IntPtr.Zero);
        if (window == IntPtr.Zero)
        {
            promptService.ShowInfo("The application is already running.");
            return;
        }

        ShowWindow(window, SW_RESTORE);
        SetForegroundWindow(window);
    }

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
