using System.Collections.Immutable;

using AcquisitionController.UI;

using Camera.Models;

using MicroscopeCommon.Services;

using SoftwareCommon.UI.Core;

using TimeLapseController.Services;

namespace TimeLapseController.UI;

/// <summary>
/// The time-lapse controller's panel: Acquire, Live and Photomanipulate, each one run in the
/// background with the illumination and exposure presets selected in the acquisition controller's
/// panel. The commands are off while a run lasts; a failed run is shown as an error.
/// </summary>
public class TimeLapseControllerViewModel : BaseViewModel
{
    private readonly AcquisitionRunner _runner;
    private readonly AcquisitionControllerViewModel? _acquisitionControllerViewModel;
    private readonly MicroscopeAppServices _services;
    private Task? _run;
    private bool _isRunning;

    public TimeLapseControllerViewModel(AcquisitionRunner runner, AcquisitionControllerViewModel? acquisitionControllerViewModel,
        MicroscopeAppServices services)
    {
        _runner = runner;
        _acquisitionControllerViewModel = acquisitionControllerViewModel;
        _services = services;
        SettableDevices = runner.SettableDevices.Select(d => new SettableDeviceViewModel(d)).ToImmutableList();

        AcquireCommand = new ViewModelCommand(() => Acquire(AcquisitionContext.AcquisitionMode.Experiment));
        LiveCommand = new ViewModelCommand(() => Acquire(AcquisitionContext.AcquisitionMode.Live));
        PhotomanipulateCommand = new ViewModelCommand(Photomanipulate);
        PhotomanipulateCommand.SetEnable(runner.CanPhotomanipulate, nameof(AcquisitionRunner.CanPhotomanipulate));
    }

    public IImmutableList<SettableDeviceViewModel> SettableDevices { get; }

    public ViewModelCommand AcquireCommand { get; }

    public ViewModelCommand LiveCommand { get; }

    public ViewModelCommand PhotomanipulateCommand { get; }

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }

    /// <summary>
    /// Called on the UI thread: the end of a run shows here, which turns the commands on again.
    /// </summary>
    public void Update()
    {
        foreach (var device in SettableDevices) device.Update();
        SetRunning(_run is { IsCompleted: false });
    }

    private void Acquire(AcquisitionContext.AcquisitionMode mode)
    {
        string? illumination = _acquisitionControllerViewModel?.IlluminationSettingsListBox.SelectedItem?.Name;
        string? exposure = _acquisitionControllerViewModel?.ExposureSettingsListBox.SelectedItem?.Name;
        // Read here, on the UI thread, as the run sees them.
        var settings = SettableDevices.Where(d => d.SelectedSettings != null).ToDictionary(d => d.Device, d => d.SelectedSettings!);

        Run(mode == AcquisitionContext.AcquisitionMode.Live ? "Live" : "Acquire", () => illumination == null || exposure == null
            ? "Select illumination and exposure settings in the acquisition controller's panel."
            : _runner.Acquire(mode, illumination, exposure, settings));
    }

    private void Photomanipulate()
    {
        string? illumination = _acquisitionControllerViewModel?.IlluminationSettingsListBox.SelectedItem?.Name;

        Run("Photomanipulate", () => illumination == null
            ? "Select illumination settings in the acquisition controller's panel."
            : _runner.Photomanipulate(illumination));
    }

    private void Run(string name, Func<string?> run)
    {
        SetRunning(true);
        _run = Task.Run(() =>
        {
            string? error;
            try
            {
                error = run();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (error != null) _services.PromptService.ShowError($"{name}: {error}");
        });
    }

    private void SetRunning(bool isRunning)
    {
        IsRunning = isRunning;
        AcquireCommand.SetEnable(!isRunning, this);
        LiveCommand.SetEnable(!isRunning, this);
        PhotomanipulateCommand.SetEnable(!isRunning, this);
    }
}
