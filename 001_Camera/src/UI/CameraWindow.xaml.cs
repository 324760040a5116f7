/*
 * Window that binds to a camera view model, shows an image loaded from an absolute file path, and
 * hosts the image viewer's container control inside it.
 */
using ImageViewer.UI;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Camera.UI
{
    /// <summary>
    /// Interaction logic for CameraWindow.xaml
    /// </summary>
    public partial class CameraWindow : Window
    {
        /// <summary>
        /// Registered as dependency properties so the window's XAML can bind to ViewModel and
        /// Image.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(CameraViewModel), typeof(CameraWindow));
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(BitmapImage), typeof(CameraWindow));

        public CameraWindow(CameraViewModel viewModel, string image, ImageViewerContainerControl imageViewerContainerControl)
        {
            ViewModel = viewModel;
            // UriSource is set between BeginInit and EndInit as BitmapImage requires; a path that
            // is not absolute makes the Uri constructor throw. Both properties are set before
            // InitializeComponent.
            Image = new BitmapImage();
            Image.BeginInit();
            Image.UriSource = new Uri(image, UriKind.Absolute);
            Image.EndInit();
            InitializeComponent();
            // ImageViewerContainer is created by InitializeComponent, so this assignment must
            // follow it.
            ImageViewerContainer.Content = imageViewerContainerControl;
        }

        public CameraViewModel ViewModel
        {
            get { return (CameraViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public BitmapImage Image
        {
            get { return (BitmapImage)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
    }
}
