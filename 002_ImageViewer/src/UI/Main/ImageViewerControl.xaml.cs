using System.Linq;
using System.Windows;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI.Main
{
    /// <summary>
    /// Shows the viewer's displays side by side, each with the overlays of the configured
    /// extensions.
    /// </summary>
    public partial class ImageViewerControl
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ImageViewerViewModel), typeof(ImageViewerControl));
        public ImageViewerViewModel ViewModel
        {
            get => (ImageViewerViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ExtensionsProperty =
            DependencyProperty.Register(nameof(Extensions), typeof(FreezableCollection<BaseImageViewerExtension>), typeof(ImageViewerControl));
        public FreezableCollection<BaseImageViewerExtension> Extensions => (FreezableCollection<BaseImageViewerExtension>)GetValue(ExtensionsProperty);

        public ImageViewerControl()
        {
            SetValue(ExtensionsProperty, new FreezableCollection<BaseImageViewerExtension>());

            InitializeComponent();
        }

        /// <summary>
        /// The displays are built once, when the XAML has set the view model and the extensions.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || DisplaysGrid.Children.Count > 0) return;

            foreach (var display in ViewModel.Displays)
                DisplaysGrid.Children.Add(new ImageDisplayControl(display, Extensions.Where(extension => extension.IsOverlayConfigured)));
        }
    }
}
