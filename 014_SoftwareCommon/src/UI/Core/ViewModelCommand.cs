using System.Windows.Input;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Command that runs an action. Any number of sources (any object, null included) may disable it;
/// it is enabled only while no source disables it. CanExecuteChanged is raised directly on the
/// calling thread.
/// </summary>
public class ViewModelCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly HashSet<object> _disablingSources = new();
    private readonly object _objectLock = new();

    // HashSet keys cannot be null, so a null source stands for this key.
    private static readonly object NullSource = new();

    public ViewModelCommand(Action execute)
    {
        _execute = _ => execute();
    }

    public ViewModelCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        lock (_objectLock) return _disablingSources.Count == 0;
    }

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(parameter);
    }

    public void Enable(object? source = null)
    {
        SetEnable(true, source);
    }

    public void Disable(object? source = null)
    {
        SetEnable(false, source);
    }

    public void SetEnable(bool enable, object? source = null)
    {
        bool changed;
        lock (_objectLock)
        {
            bool wasEnabled = _disablingSources.Count == 0;
            if (enable) _disablingSources.Remove(source ?? NullSource);
            else _disablingSources.Add(source ?? NullSource);
            changed = wasEnabled != (_disablingSources.Count == 0);
        }

        if (changed) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
