using System.Collections.Immutable;

using MicroscopeCommon.Services.Devices;

using SoftwareCommon.UI.Core;

namespace TimeLapseController.UI;

/// <summary>
/// The settings one settable device is set to before an acquisition, picked from its list under
/// the device's SetLabel. The first settings are picked at first.
/// </summary>
public class SettableDeviceViewModel : BaseViewModel
{
    private IImmutableList<string> _names;
    private string? _selectedSettings;

    public SettableDeviceViewModel(ISettableDevice device)
    {
        Device = device;
        _names = device.Settings.Names;
        _selectedSettings = _names.FirstOrDefault();
    }

    public ISettableDevice Device { get; }

    public string Label => Device.SetLabel;

    public IImmutableList<string> Names
    {
        get => _names;
        private set => SetProperty(ref _names, value);
    }

    public string? SelectedSettings
    {
        get => _selectedSettings;
        set => SetProperty(ref _selectedSettings, value);
    }

    /// <summary>
    /// Follows the device's list; a pick that left the list is dropped.
    /// </summary>
    public void Update()
    {
        var names = Device.Settings.Names;
        if (names.SequenceEqual(Names)) return;

        Names = names;
        if (!names.Contains(SelectedSettings)) SelectedSettings = null;
    }
}
