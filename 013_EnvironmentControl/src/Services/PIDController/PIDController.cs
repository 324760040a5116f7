using EnvironmentControl.Models.Settings;
using SoftwareCommon.Models.Core;

namespace EnvironmentControl.Services.PIDController;

/// <summary>
/// PID regulator of one gas, run once per <see cref="Interval"/>: the error E (%) drives a flow of
/// P + I + D ml/min, clamped to [0, FlowFull]. The error integral is held while the integration delay
/// runs (after start and whenever the lid is open), and is learned per set value in
/// <see cref="PIDEIntegrals"/> so that the flow that held a set value is found again.
/// </summary>
public class PIDController : ModifiableObject
{
    /// <summary>
    /// Seconds between two regulation steps (PIDControllerViewModel shows a fixed 10 s).
    /// </summary>
    public const double Interval = 10;

    private readonly bool _isReverse;
    private readonly PIDEIntegrals _eIntegrals;
    private double? _currentValue;
    private double? _controlValue;
    private double? _integrationDelayRemaining;
    private double? _e;
    private double? _p;
    private double? _eIntegral;
    private double? _i;
    private double? _eDerivative;
    private double? _d;
    private double? _flowAbsolute;
    private double? _flowRelative;

    /// <param name="isReverse">
    /// True when the flow lowers the concentration (N2 for O2): the error is then current − set.
    /// </param>
    public PIDController(double kp, double ki, double kd, double flowFull, double integrationDelay, bool isReverse,
        double setValue, PIDEIntegrals eIntegrals)
    {
        Kp = kp;
        Ki = ki;
        Kd = kd;
        FlowFull = flowFull;
        IntegrationDelay = integrationDelay;
        _isReverse = isReverse;
        SetValue = setValue;
        _eIntegrals = eIntegrals;
        _integrationDelayRemaining = integrationDelay;
        _eIntegral = eIntegrals.EIntegrals.GetValueOrDefault(setValue);
    }

    public double Kp { get; }
    public double Ki { get; }
    public double Kd { get; }
    /// <summary>
    /// Full-scale flow of the valve (ml/min).
    /// </summary>
    public double FlowFull { get; }
    /// <summary>
    /// Seconds the integral is held after start or an open lid.
    /// </summary>
    public double IntegrationDelay { get; }
    public double SetValue { get; }

    public double? CurrentValue { get => GetProperty(ref _currentValue); private set => SetProperty(ref _currentValue, value); }
    public double? ControlValue { get => GetProperty(ref _controlValue); private set => SetProperty(ref _controlValue, value); }
    public double? IntegrationDelayRemaining { get => GetProperty(ref _integrationDelayRemaining); private set => SetProperty(ref _integrationDelayRemaining, value); }
    public double? E { get => GetProperty(ref _e); private set => SetProperty(ref _e, value); }
    public double? P { get => GetProperty(ref _p); private set => SetProperty(ref _p, value); }
    public double? EIntegral { get => GetProperty(ref _eIntegral); private set => SetProperty(ref _eIntegral, value); }
    public double? I { get => GetProperty(ref _i); private set => SetProperty(ref _i, value); }
    public double? EDerivative { get => GetProperty(ref _eDerivative); private set => SetProperty(ref _eDerivative, value); }
    public double? D { get => GetProperty(ref _d); private set => SetProperty(ref _d, value); }
    public double? FlowAbsolute { get => GetProperty(ref _flowAbsolute); private set => SetProperty(ref _flowAbsolute, value); }
    /// <summary>
    /// Flow in % of FlowFull, as the gas valve block takes it; null without a reading.
    /// </summary>
    public double? FlowRelative { get => GetProperty(ref _flowRelative); private set => SetProperty(ref _flowRelative, value); }

    /// <summary>
    /// One regulation step with the reading (null while the sensor is disconnected: no flow).
    /// </summary>
    public void Regulate(double? currentValue, bool isLidClosed)
    {
        lock (ObjectLock)
        {
            var previousE = E;
            CurrentValue = currentValue;
            if (!isLidClosed) IntegrationDelayRemaining = IntegrationDelay;
            if (currentValue is null)
            {
                E = P = I = EDerivative = D = ControlValue = FlowAbsolute = FlowRelative = null;
                return;
            }

            double e = _isReverse ? currentValue.Value - SetValue : SetValue - currentValue.Value;
            if (IntegrationDelayRemaining > 0)
            {
                IntegrationDelayRemaining = Math.Max(0, IntegrationDelayRemaining.Value - Interval);
            }
            else
            {
                EIntegral += e * Interval;
                _eIntegrals.EIntegrals[SetValue] = EIntegral!.Value;
            }

            E = e;
            EDerivative = previousE is null ? 0 : (e - previousE.Value) / Interval;
            P = Kp * e;
            I = Ki * EIntegral;
            D = Kd * EDerivative;
            ControlValue = P + I + D;
            FlowAbsolute = Math.Clamp(ControlValue.Value, 0, FlowFull);
            FlowRelative = FlowAbsolute / FlowFull * 100;
        }
    }

    /// <summary>
    /// Forgets the learned integrals of every set value; the integral starts again from zero.
    /// </summary>
    public void ResetLearnedFlow()
    {
        lock (ObjectLock)
        {
            _eIntegrals.EIntegrals.Clear();
            EIntegral = 0;
        }
    }
}
