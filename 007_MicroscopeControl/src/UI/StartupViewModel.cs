using System.Collections.Immutable;
using SoftwareCommon.UI.Core;

namespace MicroscopeControl.UI;

/// <summary>
/// The choice of microscope, drivers and user settings before the program starts, then the progress
/// of the start. The objective is always the application default; it is only shown.
/// </summary>
public class StartupViewModel : BaseViewModel
{
    private string _selectedMicroscopeSettings;
    private string _selectedDriverSettings;
    private string _selectedUserSettings;
    private bool _starting;
    private string _message = "";
    private double _progress;

    public StartupViewModel(IImmutableList<string> microscopeSettings,
            IImmutableList<string> driversSettings,
            IImmutableList<string> userSettings,
            string defaultMicroscope,
            string defaultObjective,
            string defaultDrivers,
            string defaultUser,
            bool isService)
    {
        MicroscopeSettings = microscopeSettings;
        DriversSettings = driversSettings;
        UserSettings = userSettings;
        _selectedMicroscopeSettings = defaultMicroscope;
        Objective = defaultObjective;
        _selectedDriverSettings = defaultDrivers;
        _selectedUserSettings = defaultUser;
        IsService = isService;
        StartCommand = new ViewModelCommand(Start);
    }

    /// <summary>
    /// Raised once, when the user asks to start.
    /// </summary>
    public event EventHandler? StartupRequested;

    public IImmutableList<string> MicroscopeSettings { get; }

    public IImmutableList<string> DriversSettings { get; }

    public IImmutableList<string> UserSettings { get; }

    public string Objective { get; }

    public bool IsService { get; }

    public ViewModelCommand StartCommand { get; }

    public string SelectedMicroscopeSettings
    {
        get => _selectedMicroscopeSettings;
        set => SetProperty(ref _selectedMicroscopeSettings, value);
    }

    public string SelectedDriverSettings
    {
        get => _selectedDriverSettings;
        set => SetProperty(ref _selectedDriverSettings, value);
    }

    public string SelectedUserSettings
    {
        get => _selectedUserSettings;
        set => SetProperty(ref _selectedUserSettings, value);
    }

    /// <summary>
    /// Once set, the choice is locked and the start cannot be asked again.
    /// </summary>
    public bool Starting
    {
        get => _starting;
        set
        {
            if (SetProperty(ref _starting, value))
            {
                StartCommand.SetEnable(!value);
                OnPropertyChanged(nameof(CanChangeSettings));
            }
        }
    }

    public bool CanChangeSettings => !Starting;

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// 0 to 100.
    /// </summary>
    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    private void Start()
    {
        Starting = true;
        StartupRequested?.Invoke(this, EventArgs.Empty);
    }
}
