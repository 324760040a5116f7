/*
 * Code-behind for a WPF user control that exposes its GasPlotViewModel as a dependency property,
 * so the view model can be bound in from XAML and read by the control's own markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl.UI.GasPlot;

public partial class GasPlotControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ViewModel), typeof(GasPlotViewModel), typeof(GasPlotControl));

    public GasPlotControl()
    {
        InitializeComponent();
    }

    public GasPlotViewModel ViewModel
    {
        get => (GasPlotViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
