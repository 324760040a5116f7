namespace SoftwareCommon.Utilities;

/// <summary>
/// Task.Run that reports an exception escaping the work through UnhandledException (the
/// application logs it and shuts down); the task still ends faulted.
/// </summary>
public static class SystemTaskUtils
{
    public static event EventHandler<Exception>? UnhandledException;

    public static Task Run(Action action) => Task.Run(() => Report(() =>
    {
        action();
        return 0;
    }));

    public static Task<T> Run<T>(Func<T> function) => Task.Run(() => Report(function));

    private static T Report<T>(Func<T> function)
    {
        try
        {
            return function();
        }
        catch (Exception ex)
        {
            UnhandledException?.Invoke(null, ex);
            throw;
        }
    }
}
