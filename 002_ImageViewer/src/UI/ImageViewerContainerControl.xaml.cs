/*
 * Wraps the container view model in a WPF control whose XAML binds to the ViewModel dependency
 * property.
 */
using System.Windows;
using ImageViewer.Models.Settings;

namespace ImageViewer.UI
{
    public partial class ImageViewerContainerControl
    {

        public ImageViewerContainerControl(ImageViewerContainerViewModel viewModel)
        {
            // ViewModel is set before InitializeComponent so the bindings created from the XAML
            // resolve against it at once.
            ViewModel = viewModel;

            InitializeComponent();
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ImageViewerContainerViewModel), typeof(ImageViewerContainerControl));
        public ImageViewerContainerViewModel ViewModel
        {
            get => (ImageViewerContainerViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

    }
}
