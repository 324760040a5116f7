/*
 * Drives a four-step objective block exchange wizard: the user confirms the key is turned off, the
 * stage moves to its block-exchange position, the block is swapped, and a new objective setting is
 * chosen. Each Next click calls NextStep, which either advances at once or runs stage moves and
 * saving on a background task, then dispatches the step change back to the UI thread. On any
 * failure it shows an error, clears IsBusy and stays on the same step, so Next can be pressed
 * again. The last step saves the chosen objective as DefaultObjective and restarts the
 * application.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Windows;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;
using StageXYZ.Services.Devices;

namespace ObjectiveBlock.Services.BlockExchangeService.BlockExchangeWindow;

public class BlockExchangeViewModel : BaseViewModel
{
    private readonly StageXYZDevice _stageDevice;
    private readonly MicroscopeApplicationSettings _applicationSettings;
    private readonly MicroscopeAppServices _services;
    private BlockExchangeStep _currentStep = BlockExchangeStep.RemoveKey;
    private string _selectedObjectiveSetting;
    private bool _isBusy;

    public BlockExchangeViewModel(
        StageXYZDevice stageDevice,
        IImmutableList<string> availableObjectiveSettings,
        MicroscopeApplicationSettings applicationSettings,
        MicroscopeAppServices services)
    {
        _stageDevice = stageDevice;
        AvailableObjectiveSettings = availableObjectiveSettings;
        _applicationSettings = applicationSettings;
        _services = services;
        // Preselects the objective already saved as default, so applying without changing the list
        // keeps that objective.
        _selectedObjectiveSetting = applicationSettings.DefaultObjective;
        NextStepCommand = new ViewModelCommand(NextStep);
    }

    /// <summary>
    /// Instructions, NextStepText and CanSelectNewObjective are all derived from _currentStep, so
    /// MoveToNextStep must raise their change notifications.
    /// </summary>
    public string Instructions => _currentStep switch
    {

        BlockExchangeStep.RemoveKey => "You are about to change the objective block. Turn the key of the laser combiner to position 0.\nClick 'Next' when done.",
        BlockExchangeStep.MoveStageToSafePosition => "The stage will be moved to a safe position, please make sure sample holder is removed.\nClick 'Next' when done.",
        BlockExchangeStep.ChangeBlock => "Replace the objective block by following the instructions from the user manual.\nClick 'Next' when done.",
        BlockExchangeStep.SelectNewBlock => "Select the new objective block from the list. The stage will be moved to imaging position.\nThe application will be restarted to apply the new settings.",
        _ => string.Empty
    };
    
    public string NextStepText => _currentStep switch
    {
        BlockExchangeStep.SelectNewBlock => "Apply and restart",
        _ => "Next"
    };

    /// <summary>
    /// The objective list can be edited only on the final step.
    /// </summary>
    public bool CanSelectNewObjective => _currentStep == BlockExchangeStep.SelectNewBlock;
    
    public IImmutableList<string> AvailableObjectiveSettings { get; }
    
    public string SelectedObjectiveSetting
    {
        get => _selectedObjectiveSetting;
        set => SetProperty(ref _selectedObjectiveSetting, value);
    }
    
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }
    
    public ViewModelCommand NextStepCommand { get; }

    private void NextStep()
    {
        switch (_currentStep)
        {
            case BlockExchangeStep.MoveStageToSafePosition:
                IsBusy = true;
                
                // Run in background to not block the UI
                SystemTaskUtils.Run(() =>
                {
                    var result = _stageDevice.MoveBlockExchange();
                    if (result.Error != null)
                    {
                        _services.PromptService.ShowError($"Failed to move stage to safe position: {result.Error}");
                        IsBusy = false;
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(MoveToNextStep);
                });
                break;
            
            // This branch never calls MoveToNextStep, so _currentStep never moves past
            // SelectNewBlock.
            case BlockExchangeStep.SelectNewBlock:
                IsBusy = true;
                
                SystemTaskUtils.Run(() =>
                {
                    var moveStageResult = _stageDevice.MoveImaging(true);
                    if (moveStageResult.Error != null)
                    {
                        _services.PromptService.ShowError($"Failed to move stage to imaging position: {moveStageResult.Error}");
                        IsBusy = false;
                        return;
                    }
                    // The record with-expression builds a copy that differs only in
                    // DefaultObjective; _applicationSettings itself is left unchanged.
                    var updatedApplicationSettings = _applicationSettings with
                    {
                        DefaultObjective = SelectedObjectiveSetting
                    };
                    
                    var saveError = _services.SettingsManager.SaveApplicationSettings(updatedApplicationSettings);
                    if (saveError != null)
                    {
                        _services.PromptService.ShowError($"Failed to save application settings: {saveError}");
                        IsBusy = false;
                        return;
                    }
                    
                    // Restart the application
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _services.AppMutex.Dispose();
                    });
                    // Relaunches the current executable, then shuts this instance down.
                    var info = new ProcessStartInfo(Environment.ProcessPath!)
                    {
                        UseShellExecute = true
                    };
                    Process.Start(info);
                    ShutdownUtils.Shutdown();
                });
                break;
            
            // RemoveKey and ChangeBlock need no device work, so they advance at once.
            default:
                MoveToNextStep();
                break;
        }
    }

    private void MoveToNextStep()
    {
        // Depends on the enum order: for example, RemoveKey (0) becomes MoveStageToSafePosition
        // (1).
        _currentStep++;
        IsBusy = false;
        OnPropertyChanged(nameof(Instructions));
        OnPropertyChanged(nameof(NextStepText));
        OnPropertyChanged(nameof(CanSelectNewObjective));
    }

    /// <summary>
    /// Member order is the wizard order, because steps advance by incrementing the value.
    /// </summary>
    private enum BlockExchangeStep
    {
        RemoveKey,
        MoveStageToSafePosition,
        ChangeBlock,
        SelectNewBlock
    }
}
