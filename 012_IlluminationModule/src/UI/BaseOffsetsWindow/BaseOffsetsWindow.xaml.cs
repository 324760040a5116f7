/*
 * Window for base offsets whose view model is a dependency property; the constructor sets it
 * before InitializeComponent so it is already in place when the markup loads.
 */
using System.Windows;

namespace IlluminationModule.UI.BaseOffsetsWindow
{
    public partial class BaseOffsetsWindow : Window
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(BaseOffsetsViewModel), typeof(BaseOffsetsWindow));

        public BaseOffsetsWindow(BaseOffsetsViewModel viewModel)
        {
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
