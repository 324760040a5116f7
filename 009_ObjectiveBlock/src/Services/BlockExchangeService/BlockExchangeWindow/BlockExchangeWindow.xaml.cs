/*
 * Hosts the block exchange wizard in a window and exposes its ViewModel as a dependency property
 * for XAML binding.
 */
using System.Windows;

namespace ObjectiveBlock.Services.BlockExchangeService.BlockExchangeWindow;

public partial class BlockExchangeWindow : Window
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(BlockExchangeViewModel), typeof(BlockExchangeWindow));
    
    public BlockExchangeWindow(BlockExchangeViewModel viewModel)
    {
        // ViewModel is set before InitializeComponent so that bindings find it when the XAML
        // loads.
        ViewModel = viewModel;
        InitializeComponent();
    }

    public BlockExchangeViewModel ViewModel
    {
        get => (BlockExchangeViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Cancel only closes the dialog; any stage move already made is not reversed here.
    /// </summary>
    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
