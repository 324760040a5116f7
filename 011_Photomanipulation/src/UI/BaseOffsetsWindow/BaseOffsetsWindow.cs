/*
 * Hosts the base offsets view model in a WPF window and exposes it through a dependency property
 * so the markup can bind to it.
 */
using System.Windows;

namespace Photomanipulation.UI.BaseOffsetsWindow
{
    public partial class BaseOffsetsWindow : Window
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(BaseOffsetsViewModel), typeof(BaseOffsetsWindow));

        public BaseOffsetsWindow(BaseOffsetsViewModel viewModel)
        {
            // Assigned before InitializeComponent so the value is already present when the markup
            // loads.
            ViewModel = viewModel;
            InitializeComponent();
        }

        public BaseOffsetsViewModel ViewModel
        {
            get => (BaseOffsetsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
