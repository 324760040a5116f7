/*
 * Code-behind for a WPF user control that exposes its PIDControllerViewModel as a dependency
 * property, so the view model can be bound in from XAML and read by the control's markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace EnvironmentControl.UI;

public partial class PIDControllerControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ViewModel), typeof(PIDControllerViewModel), typeof(PIDControllerControl));

    public PIDControllerControl()
    {
        InitializeComponent();
    }

    public PIDControllerViewModel ViewModel
    {
        get => (PIDControllerViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
