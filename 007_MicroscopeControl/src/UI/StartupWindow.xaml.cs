using System.Windows;

namespace MicroscopeControl.UI;

/// <summary>
/// Shown until the main window is ready; closing it ends the program (App).
/// </summary>
public partial class StartupWindow : Window
{
    public StartupWindow(StartupViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
