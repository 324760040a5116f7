// Stand-in for OxyPlot.Wpf's PlotView (the OxyPlot.Wpf package is not served on NuGet; OxyPlot.Core is).
// Draws the line series of its PlotModel as lines over the fixed ranges of their axes: no axis labels,
// tracker, zoom or pan. It attaches itself to the model, so PlotModel.InvalidatePlot redraws it.
using System.Windows;
using System.Windows.Media;
using OxyPlot.Series;

namespace OxyPlot.Wpf;

public class PlotView : FrameworkElement, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel),
        typeof(PlotView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnModelChanged));

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((IPlotModel?)e.OldValue)?.AttachPlotView(null);
        ((IPlotModel?)e.NewValue)?.AttachPlotView((PlotView)d);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), new Rect(RenderSize));
        if (Model is null) return;
        foreach (var series in Model.Series.OfType<LineSeries>())
        {
            var xAxis = Model.Axes.First(a => a.Key == series.XAxisKey);
            var yAxis = Model.Axes.First(a => a.Key == series.YAxisKey);
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(series.Color.A, series.Color.R, series.Color.G, series.Color.B)), 1.5);
            Point? last = null;
            // A NaN point breaks the line.
            foreach (var point in series.ItemsSource as IEnumerable<DataPoint> ?? series.Points)
            {
                Point? next = point.IsDefined()
                    ? new Point((point.X - xAxis.Minimum) / (xAxis.Maximum - xAxis.Minimum) * ActualWidth,
                        (yAxis.Maximum - point.Y) / (yAxis.Maximum - yAxis.Minimum) * ActualHeight)
                    : null;
                if (last is not null && next is not null) drawingContext.DrawLine(pen, last.Value, next.Value);
                last = next;
            }
        }
    }

    public void InvalidatePlot(bool updateData = true) => InvalidateVisual();

    PlotModel? IPlotView.ActualModel => Model;
    Model? IView.ActualModel => Model;
    IController? IView.ActualController => null;
    OxyRect IView.ClientArea => new(0, 0, ActualWidth, ActualHeight);
    void IPlotView.HideTracker() { }
    void IPlotView.ShowTracker(TrackerHitResult trackerHitResult) { }
    void IPlotView.SetClipboardText(string text) { }
    void IView.HideZoomRectangle() { }
    void IView.ShowZoomRectangle(OxyRect rectangle) { }
    void IView.SetCursorType(CursorType cursorType) { }
}
