/*
 * Hosts the filter wheel panel in WPF. The view model and a bitmap loaded from a file path are
 * held as dependency properties, so the panel's markup can bind to both, and the constructor fills
 * them before the markup is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FilterWheel.UI
{
    public partial class FilterWheelPanel : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the value stays null until the constructor assigns it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register
        (
            nameof(ViewModel), typeof(FilterWheelViewModel), typeof(FilterWheelPanel)
        );

        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register
        (
            nameof(Image), typeof(BitmapImage), typeof(FilterWheelPanel)
        );

        public FilterWheelPanel(FilterWheelViewModel viewModel, string image)
        {
            // ViewModel and Image are set before InitializeComponent, so bindings in the markup
            // find their values when they are first evaluated. The image path must be absolute.
            ViewModel = viewModel;

            Image = new BitmapImage();
            // UriSource only takes effect when set between BeginInit and EndInit, and a relative
            // path makes the Uri constructor throw UriFormatException.
            Image.BeginInit();
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();

            InitializeComponent();
        }

        public FilterWheelViewModel ViewModel
        {
            get => (FilterWheelViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public BitmapImage Image
        {
            get => (BitmapImage) GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }
    }
}
