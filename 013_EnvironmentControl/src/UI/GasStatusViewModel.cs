/*
 * Formats the environment controller's readings as display strings each time its model changes.
 * Concentrations are shown as percentages with two decimals, gas flows are converted to ml/min,
 * and the lid state is shown as text. Any value the controller has not reported shows as "N/A".
 * The two PID controllers are read only for their full-scale flow.
 */
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI;

public class GasStatusViewModel : BaseEditionViewModel<EnvironmentController>
{
    private readonly PIDController _co2PIDController;
    private readonly PIDController _o2PIDController;
    private string _currentCO2;
    private string _currentO2;
    private string _flowCO2;
    private string _flowN2;
    private string _lidStatus;

    public GasStatusViewModel(EnvironmentController environmentController, PIDController co2PIDController, PIDController o2PIDController) : base(environmentController)
    {
        _co2PIDController = co2PIDController;
        _o2PIDController = o2PIDController;
    }

    public string CurrentCO2
    {
        get => _currentCO2;
        private set
        {
            // Returning on equal text skips a change notification when the formatted value is
            // unchanged, as in each setter below.
            if (_currentCO2 == value) return;
            SetProperty(ref _currentCO2, value);
        }
    }

    public string CurrentO2
    {
        get => _currentO2;
        private set
        {
            if (_currentO2 == value) return;
            SetProperty(ref _currentO2, value);
        }
    }

    public string FlowCO2
    {
        get => _flowCO2;
        private set
        {
            if (_flowCO2 == value) return;
            SetProperty(ref _flowCO2, value);
        }
    }

    public string FlowN2
    {
        get => _flowN2;
        private set
        {
            if (_flowN2 == value) return;
            SetProperty(ref _flowN2, value);
        }
    }

    public string LidStatus
    {
        get => _lidStatus;
        private set
        {
            if (_lidStatus == value) return;
            SetProperty(ref _lidStatus, value);
        }
    }

    protected override void OnModelChanged()
    {
        base.OnModelChanged();
        // The F2 format applies to the nullable value inside the interpolation; for example 5.236
        // becomes "5.24%".
        CurrentCO2 = Model.ConcentrationCO2 != null ? $"{Model.ConcentrationCO2:F2}%" : "N/A";
        CurrentO2 = Model.ConcentrationO2 != null ? $"{Model.ConcentrationO2:F2}%" : "N/A";
        // The raw flow is treated as parts of 10000 of full scale. For example, raw 2500 with
        // FlowFull 20 gives 2500 / 10000 × 20 = "5.00 ml/min". CO2 flow uses the CO2 controller's
        // full flow and N2 flow uses the O2 controller's.
        FlowCO2 = Model.FlowCO2 != null ? $"{Model.FlowCO2 / 10000.0 * _co2PIDController.FlowFull:F2} ml/min" : "N/A";
        FlowN2 = Model.FlowN2 != null ? $"{Model.FlowN2 / 10000.0 * _o2PIDController.FlowFull:F2} ml/min" : "N/A";
        // The nullable bool maps to three states: null gives "N/A", true gives "Closed" and false
        // gives "Opened".
        LidStatus = Model.IsLidClosed != null ? (Model.IsLidClosed.Value ? "Closed" : "Opened") : "N/A";
    }
}
