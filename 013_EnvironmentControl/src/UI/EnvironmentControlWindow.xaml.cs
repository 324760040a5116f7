/*
 * Main window; its view model becomes DataContext before the XAML is loaded.
 */
using System.Windows;

namespace EnvironmentControl.UI;

public partial class EnvironmentControlWindow : Window
{
    public EnvironmentControlWindow(EnvironmentControlViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
