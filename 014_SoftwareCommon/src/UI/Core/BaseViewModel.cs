using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Base of every view model: property change notification only. It holds no dispatcher, so
/// components can build and update view models on a worker thread.
/// </summary>
public class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Assigns the field and raises PropertyChanged, unless the value is unchanged.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected bool SetProperty<T>(string propertyName, ref T field, T value)
    {
        return SetProperty(ref field, value, propertyName);
    }
}
