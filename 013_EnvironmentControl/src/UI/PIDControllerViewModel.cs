using EnvironmentControl.Services.PIDController;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI;

public class PIDControllerViewModel : BaseEditionViewModel<PIDController>
{
    private string _currentValue;
    private string _setValue;
    private string _controlValue;
    private string _integrationDelayRemaining;
    private string _e;
    private string _p;
    private string _eIntegral;
    private string _i;
    private string _eDerivative;
    private string _d;
    private string _flowAbsolute;
    private string _flowRelative;

    public PIDControllerViewModel(PIDController pidController) : base(pidController)
    {
        // These getter-only strings are captured once, so later changes to the model's gains or
        // flow settings are not reflected.
        Kp = NumberToString(pidController.Kp);
        Ki = NumberToString(pidController.Ki);
        Kd = NumberToString(pidController.Kd);
        FullFlow = NumberToString(pidController.FlowFull, 2, "ml/min");
        // The interval text is built from the fixed number 10, not read from the controller.
        Interval = NumberToString(10, "s");
        IntegrationDelay = NumberToString(pidController.IntegrationDelay, "s");
    }

    public string CurrentValue
    {
        get => _currentValue;
        private set
        {
            // Comparing before SetProperty avoids a notification on every refresh when the text is
            // unchanged; the other live setters follow the same pattern.
            if (_currentValue == value) return;
            SetProperty(ref _currentValue, value);
        }
    }
    
    public string SetValue
    {
        get => _setValue;
        private set
        {
            if (_setValue == value) return;
            SetProperty(ref _setValue, value);
        }
    }
    
    public string ControlValue
    {
        get => _controlValue;
        private set
        {
            if (_controlValue == value) return;
            SetProperty(ref _controlValue, value);
        }
    }

    public string Interval { get; }
    
    public string IntegrationDelay { get; }

    public string IntegrationDelayRemaining
    {
        get => _integrationDelayRemaining;
        private set
        {
            if (_integrationDelayRemaining == value) return;
            SetProperty(ref _integrationDelayRemaining, value);
        }
    }

    public string Kp { get; }
    
    public string Error
    {
        get => _e;
        private set
        {
            if (_e == value) return;
            SetProperty(ref _e, value);
        }
    }
    
    public string Proportional
    {
        get => _p;
        private set
        {
            if (_p == value) return;
            SetProperty(ref _p, value);
        }
    }
    
    public string Ki { get; }
    
    public string EIntegral
    {
        get => _eIntegral;
        private set
        {
            if (_eIntegral == value) return;
            SetProperty(ref _eIntegral, value);
        }
    }
    
    public string Integral
    {
        get => _i;
        private set
        {
            if (_i == value) return;
            SetProperty(ref _i, value);
        }
    }
    
    public string Kd { get; }
    
    public string EDerivative
    {
        get => _eDerivative;
        private set
        {
            if (_eDerivative == value) return;
            SetProperty(ref _eDerivative, value);
        }
    }
    
    public string Derivative
    {
        get => _d;
        private set
        {
            if (_d == value) return;
            SetProperty(ref _d, value);
        }
    }
    
    public string FullFlow { get; }
    
    public string FlowAbsolute
    {
        get => _flowAbsolute;
        private set
        {
            if (_flowAbsolute == value) return;
            SetProperty(ref _flowAbsolute, value);
        }
    }

    public string FlowRelative
    {
        get => _flowRelative;
        private set
        {
            if (_flowRelative == value) return;
            SetProperty(ref _flowRelative, value);
        }
    }

    public void ResetLearnedFlow()
    {
        Model.ResetLearnedFlow();
    }

    /// <summary>
    /// Each NumberToString overload returns "N/A" for null. This one uses the default number
    /// formatting without rounding.
    /// </summary>
    private static string NumberToString(double? value)
    {
        return value != null ? value.ToString() : "N/A";
    }

    private static string NumberToString(double? value, int digits)
    {
        // For example, 1.23456 with digits 3 gives "1.235".
        return value != null ? value.Value.ToString($"F{digits}") : "N/A";
    }

    private static string NumberToString(double? value, string unit)
    {
        // No rounding is applied; 12.5 with "s" gives "12.5 s".
        return value != null ? $"{value} {unit}" : "N/A";
    }

    private static string NumberToString(double? value, int digits, string unit)
    {
        // The call is delegated to the rounding overload; 0.5 with 3 digits and "%" gives "0.500
        // %".
        return value != null ? $"{NumberToString(value, digits)} {unit}" : "N/A";
    }

    protected override void OnModelChanged()
    {
        base.OnModelChanged();
        CurrentValue = NumberToString(Model.CurrentValue, 3, "%");
        SetValue = NumberToString(Model.SetValue, 3, "%");
        ControlValue = NumberToString(Model.ControlValue, 2, "ml/min");
        IntegrationDelayRemaining = NumberToString(Model.IntegrationDelayRemaining, "s");
        Error = NumberToString(Model.E, 3, "%");
        Proportional = NumberToString(Model.P, 2);
        // The units follow the maths: integrating a percentage error over seconds gives %s, and
        // differentiating it gives % per second.
        EIntegral = NumberToString(Model.EIntegral, 1, "%s");
        Integral = NumberToString(Model.I, 2);
        EDerivative = NumberToString(Model.EDerivative, 4, "%s⁻¹");
        Derivative = NumberToString(Model.D, 2);
        FlowAbsolute = NumberToString(Model.FlowAbsolute, 2, "ml/min");
        // The relative flow is shown as a percentage to two decimals.
        FlowRelative = NumberToString(Model.FlowRelative, 2, "%");
    }
}
