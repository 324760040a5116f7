/*
 * Samples the controller's CO2 and O2 concentrations into two bounded queues and republishes them
 * as the plot's series, then forces a redraw. Update is meant to be called repeatedly, and calls
 * arriving less than TimeInterval seconds after the last sample return with no effect.
 */
using System.Diagnostics;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.UI.GasPlot.Models;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI.GasPlot;

public class GasPlotViewModel : BaseViewModel
{
    /// <summary>
    /// At one sample per second, 3600 samples hold one hour, matching the time axis span of 60
    /// minutes.
    /// </summary>
    private const int MaxDataPoints = 60 * 60;
    
    private const int TimeInterval = 1;
    
    public GasPlotModel GasPlotModel { get; } = new();

    private readonly EnvironmentController _environmentController;
    
    private readonly DataQueue _measurementsO2;
    
    private readonly DataQueue _measurementsCO2;

    private readonly Stopwatch _stopwatch = new();
    
    public GasPlotViewModel(EnvironmentController environmentController)
    {
        _environmentController = environmentController;
        _measurementsCO2 = new DataQueue(MaxDataPoints);
        _measurementsO2 = new DataQueue(MaxDataPoints);
        _stopwatch.Start();
    }

    public void Update()
    {
        if (_stopwatch.Elapsed.TotalSeconds < TimeInterval) return;
        _stopwatch.Restart();
        // A missing reading is stored as NaN so that it still occupies its time slot and the two
        // series stay aligned.
        _measurementsCO2.Add(_environmentController.ConcentrationCO2.GetValueOrDefault(double.NaN));
        _measurementsO2.Add(_environmentController.ConcentrationO2.GetValueOrDefault(double.NaN));
        GasPlotModel.DataSeriesCO2.ItemsSource = _measurementsCO2.GetDataPoints(TimeInterval);
        GasPlotModel.DataSeriesO2.ItemsSource = _measurementsO2.GetDataPoints(TimeInterval);
        // Passing true updates the plot's data as well as redrawing it.
        GasPlotModel.InvalidatePlot(true);
    }
}
