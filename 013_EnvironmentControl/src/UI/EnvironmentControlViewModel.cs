/*
 * Holds the child view models the main window binds to and turns menu commands into controller
 * calls. The calibrate command shows any error the controller returns as a prompt; the reset
 * commands pass straight to each regulator view model. Update, driven by App's 250 ms timer,
 * refreshes the status, both regulators, then the plot.
 */
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.UI.GasPlot;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI;

/// <summary>
/// Main window view model: gas status, plot, the two regulators and the calibration actions.
/// </summary>
public class EnvironmentControlViewModel : BaseViewModel
{
    public EnvironmentControlViewModel(EnvironmentController environmentController, GasStatusViewModel gasStatus,
        PIDControllerViewModel co2PIDController, PIDControllerViewModel o2PIDController, IPromptService promptService)
    {
        GasStatus = gasStatus;
        // The plot is the one child built here; it reads the controller directly.
        GasPlot = new GasPlotViewModel(environmentController);
        CO2PIDController = co2PIDController;
        O2PIDController = o2PIDController;
        // The command parameter is the CalibrateActions value of the menu item.
        CalibrateCommand = new ViewModelCommand(action =>
        {
            // Unboxing throws if a menu item binds no CalibrateActions value, null or of another
            // type.
            var error = environmentController.Calibrate((CalibrateActions)action!);
            if (error is not null) promptService.ShowError("Calibrate: " + error);
        });
        ResetLearnedFlowCO2Command = new ViewModelCommand(co2PIDController.ResetLearnedFlow);
        ResetLearnedFlowO2Command = new ViewModelCommand(o2PIDController.ResetLearnedFlow);
    }

    public GasStatusViewModel GasStatus { get; }
    public GasPlotViewModel GasPlot { get; }
    public PIDControllerViewModel CO2PIDController { get; }
    public PIDControllerViewModel O2PIDController { get; }
    public ViewModelCommand CalibrateCommand { get; }
    public ViewModelCommand ResetLearnedFlowCO2Command { get; }
    public ViewModelCommand ResetLearnedFlowO2Command { get; }

    public void Update()
    {
        GasStatus.Update();
        CO2PIDController.Update();
        O2PIDController.Update();
        GasPlot.Update();
    }
}
