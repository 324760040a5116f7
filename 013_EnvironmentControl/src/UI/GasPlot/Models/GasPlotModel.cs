/*
 * Builds a plot with CO2 on a right-hand axis from 0 to 10, O2 on a left-hand axis from 0 to 25,
 * and time in minutes along the bottom from -60 to 0. It adds one line series per gas, tied to its
 * axes by key. The view model later swaps each series' ItemsSource and invalidates the plot.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace EnvironmentControl.UI.GasPlot.Models;

public class GasPlotModel : PlotModel
{
    public GasPlotModel()
    {
        IsLegendVisible = false;
        
        // Minimum and Maximum extend 2.5% of the range past each end (0.25 of 10), so points at 0
        // or 10 are not drawn on the edge.
        LinearAxis co2Axis = new()
        {
            Position = AxisPosition.Right,
            Key = "CO2",
            Minimum = -0.25,
            Maximum = 10.25,
            MajorStep = 2,
            MinorStep = 0.5,
        };
        // The same 2.5% margin on a range of 25 gives 0.625.
        LinearAxis o2Axis = new()
        {
            Position = AxisPosition.Left,
            Key = "O2",
            Minimum = -0.625,
            Maximum = 25.625,
            MajorStep = 5,
            MinorStep = 1
        };
        LinearAxis timeAxis = new()
        {
            Position = AxisPosition.Bottom,
            Key = "Time",
            Minimum = -60,
            Maximum = 0,
            MajorStep = 10,
            MinorStep = 1,
        };
        
        // Clearing first guarantees that exactly these three axes exist.
        Axes.Clear();
        Axes.Add(co2Axis);
        Axes.Add(o2Axis);
        Axes.Add(timeAxis);

        DataSeriesCO2 = new LineSeries()
        {
            Color = OxyColor.FromRgb(255, 0, 0)
        };
        // These keys must equal the Key strings of the axes above for the series to use them.
        DataSeriesCO2.YAxisKey = "CO2";
        DataSeriesCO2.XAxisKey = "Time";
        Series.Add(DataSeriesCO2);
        
        DataSeriesO2 = new LineSeries()
        {
            Color = OxyColor.FromRgb(0, 0,255)
        };
        DataSeriesO2.YAxisKey = "O2";
        DataSeriesO2.XAxisKey = "Time";
        Series.Add(DataSeriesO2);
    }

    public DataPointSeries DataSeriesCO2 { get; private set; }
    
    public DataPointSeries DataSeriesO2 { get; private set; }
}
