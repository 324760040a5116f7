/*
 * Window for a virtual hand controller that takes its view model in the constructor and exposes it
 * as a ViewModel dependency property. It gives keyboard focus to WindowContainer on opening and
 * again after each mouse click on it.
 */
using System.Windows;
using System.Windows.Input;
using StageXYZ.UI.PositionSettings;

namespace StageXYZ.UI.VirtualHandControllerWindow;

public partial class VirtualHandControllerWindow : Window
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(VirtualHandControllerViewModel), typeof(VirtualHandControllerWindow));
    
    public VirtualHandControllerWindow(VirtualHandControllerViewModel viewModel)
    {
        // ViewModel is set before InitializeComponent, so bindings created from XAML see it
        // immediately.
        ViewModel = viewModel;
        InitializeComponent();
        WindowContainer.Focus();
    }
    
    public VirtualHandControllerViewModel ViewModel
    {
        get => (VirtualHandControllerViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
    
    /// <summary>
    /// A click anywhere in the container returns keyboard focus to it.
    /// </summary>
    private void WindowContainer_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        WindowContainer.Focus();
    }
}
