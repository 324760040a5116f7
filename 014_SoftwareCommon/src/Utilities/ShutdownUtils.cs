using System.Runtime.CompilerServices;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Ends the WPF application once, from any thread.
/// </summary>
public static class ShutdownUtils
{
    private static int _isShuttingDown;

    /// <summary>
    /// Set as soon as Shutdown is first called, before the application has ended.
    /// </summary>
    public static bool IsShuttingDown => Volatile.Read(ref _isShuttingDown) != 0;

    public static void Shutdown()
    {
        if (Interlocked.Exchange(ref _isShuttingDown, 1) != 0) return;

        // WPF runs only on Windows; its types are reached only there (a separate method, so they
        // are not even loaded elsewhere).
        if (OperatingSystem.IsWindows()) ShutdownApplication();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShutdownApplication()
    {
        var application = System.Windows.Application.Current;
        application?.Dispatcher.InvokeAsync(() => application.Shutdown());
    }
}
