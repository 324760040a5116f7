/*
 * Panel for the time-lapse controller whose view model sits in the registered ViewModel dependency
 * property, where XAML bindings can reach it; the CLR property only wraps GetValue and SetValue on
 * that property.
 */
using System.Windows;
using System.Windows.Controls;

namespace TimeLapseController.UI;

public partial class TimeLapseControllerPanel : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(TimeLapseControllerViewModel), typeof(TimeLapseControllerPanel));

    public TimeLapseControllerPanel(TimeLapseControllerViewModel viewModel)
    {
        // Set before InitializeComponent, so the bindings find it when first evaluated.
        ViewModel = viewModel;
        InitializeComponent();
    }

    public TimeLapseControllerViewModel ViewModel
    {
        get => (TimeLapseControllerViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
