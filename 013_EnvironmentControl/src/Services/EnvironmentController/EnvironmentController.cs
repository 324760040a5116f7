using System.Diagnostics;
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.Drivers;
using EnvironmentControl.UI;
using SoftwareCommon.Models.Core;

namespace EnvironmentControl.Services.EnvironmentController;

/// <summary>
/// Owns the CO2 sensor, the O2 sensor and the gas valve block that ApplicationSettings names, publishes
/// their readings every 0.5 s and, every PID interval, feeds the readings to the two regulators and their
/// flows to the valve block (CO2 flow raises CO2, N2 flow lowers O2). A manual flow set by a calibration
/// action suspends the regulation until StopFlow.
/// </summary>
public class EnvironmentController : ModifiableObject, IDisposable
{
    /// <summary>
    /// Readings averaged by each sensor driver: the last 5 s at one reading per 0.5 s.
    /// </summary>
    private const int AveragingCount = 10;
    private const int UpdateIntervalMS = 500;

    private readonly PIDController.PIDController _co2PIDController;
    private readonly PIDController.PIDController _o2PIDController;
    private readonly Stopwatch _regulationStopwatch = new();
    private GasSensorDriverSNC1? _co2Sensor;
    private GasSensorDriverSNO1? _o2Sensor;
    private GasValveBlockDriverGVB1? _gasValveBlock;
    private Timer? _timer;
    private bool _isManualFlow;
    private double? _concentrationCO2;
    private double? _concentrationO2;
    private int? _flowCO2;
    private int? _flowN2;
    private bool? _isLidClosed;

    public EnvironmentController(PIDController.PIDController co2PIDController, PIDController.PIDController o2PIDController)
    {
        _co2PIDController = co2PIDController;
        _o2PIDController = o2PIDController;
    }

    /// <summary>
    /// CO2 concentration (%).
    /// </summary>
    public double? ConcentrationCO2 { get => GetProperty(ref _concentrationCO2); private set => SetProperty(ref _concentrationCO2, value); }
    /// <summary>
    /// O2 concentration (%).
    /// </summary>
    public double? ConcentrationO2 { get => GetProperty(ref _concentrationO2); private set => SetProperty(ref _concentrationO2, value); }
    /// <summary>
    /// CO2 flow reported by the valve block, 0..10000 for 0..100 % of full scale.
    /// </summary>
    public int? FlowCO2 { get => GetProperty(ref _flowCO2); private set => SetProperty(ref _flowCO2, value); }
    public int? FlowN2 { get => GetProperty(ref _flowN2); private set => SetProperty(ref _flowN2, value); }
    public bool? IsLidClosed { get => GetProperty(ref _isLidClosed); private set => SetProperty(ref _isLidClosed, value); }

    /// <summary>
    /// Creates the drivers the settings name ("SNC1", "SNO1", "GVB1"), connects them and starts the
    /// updates and the regulation.
    /// </summary>
    public string? Initialize(ApplicationSettings settings)
    {
        try
        {
            _co2Sensor = settings.DriverCO2Sensor == "SNC1"
                ? new GasSensorDriverSNC1(AveragingCount, settings.RequestCO2, settings.FactorCO2, settings.RegExCO2, settings.COMCO2)
                : null;
            _o2Sensor = settings.DriverO2Sensor == "SNO1"
                ? new GasSensorDriverSNO1(AveragingCount, settings.RequestO2, settings.FactorO2, settings.RegExO2, settings.COMO2)
                : null;
            _gasValveBlock = settings.DriverGasValveBlock == "GVB1" ? new GasValveBlockDriverGVB1(settings.COMGasValveBlock) : null;
        }
        catch (ArgumentException e)
        {
            return e.Message;
        }

        if (_co2Sensor is null) return $"Unknown CO2 sensor driver '{settings.DriverCO2Sensor}'.";
        if (_o2Sensor is null) return $"Unknown O2 sensor driver '{settings.DriverO2Sensor}'.";
        if (_gasValveBlock is null) return $"Unknown gas valve block driver '{settings.DriverGasValveBlock}'.";

        _co2Sensor.BeginConnect();
        _o2Sensor.BeginConnect();
        _gasValveBlock.BeginConnect();
        _regulationStopwatch.Start();
        _timer = new Timer(_ => Update(), null, 0, UpdateIntervalMS);
        return null;
    }

    /// <summary>
    /// Runs a calibration action: zeroes the CO2 sensor (under 100 % N2 for at least 3 minutes), or
    /// sets a manual flow of one gas (the other stopped), or stops both flows and gives the valves
    /// back to the regulation.
    /// </summary>
    public string? Calibrate(CalibrateActions action)
    {
        lock (ObjectLock)
        {
            if (action == CalibrateActions.CO2Sensor) return _co2Sensor!.Calibrate();
            if (!_gasValveBlock!.Connected) return "Gas valve block not connected.";

            _isManualFlow = action != CalibrateActions.StopFlow;
            _gasValveBlock.SetCO2Flow(action switch
            {
                CalibrateActions.SetCO2Flow100 => 100,
                CalibrateActions.SetCO2Flow10 => 10,
                CalibrateActions.SetCO2Flow1 => 1,
                _ => 0,
            });
            _gasValveBlock.SetN2Flow(action switch
            {
                CalibrateActions.SetN2Flow100 => 100,
                CalibrateActions.SetN2Flow10 => 10,
                CalibrateActions.SetN2Flow1 => 1,
                _ => 0,
            });
            return null;
        }
    }

    private void Update()
    {
        lock (ObjectLock)
        {
            ConcentrationCO2 = _co2Sensor!.ConcentrationCO2;
            ConcentrationO2 = _o2Sensor!.ConcentrationO2;
            FlowCO2 = _gasValveBlock!.FlowCO2;
            FlowN2 = _gasValveBlock.FlowN2;
            IsLidClosed = _gasValveBlock.LidStatus;

            if (_isManualFlow || _regulationStopwatch.Elapsed.TotalSeconds < PIDController.PIDController.Interval) return;
            _regulationStopwatch.Restart();
            _co2PIDController.Regulate(ConcentrationCO2, IsLidClosed == true);
            _o2PIDController.Regulate(ConcentrationO2, IsLidClosed == true);
            _gasValveBlock.SetCO2Flow(_co2PIDController.FlowRelative ?? 0);
            _gasValveBlock.SetN2Flow(_o2PIDController.FlowRelative ?? 0);
        }
    }

    /// <summary>
    /// Stops the updates and disposes the drivers, which closes their ports (they stay blocked until
    /// reboot otherwise).
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        lock (ObjectLock)
        {
            _co2Sensor?.Dispose();
            _o2Sensor?.Dispose();
            _gasValveBlock?.Dispose();
        }
    }
}
