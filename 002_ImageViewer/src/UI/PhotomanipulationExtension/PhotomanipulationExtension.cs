/*
 * Plugs photomanipulation regions into the image viewer: once a view model is assigned, the
 * extension is marked configured and creates one overlay per image display, each backed by a new
 * overlay view model.
 */
using System.Windows;
using ImageViewer.UI.Extensions;
using ImageViewer.UI.IlluminationExtension;

namespace ImageViewer.UI.PhotomanipulationExtension
{
    public class PhotomanipulationExtension : BaseImageViewerExtension
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(PhotomanipulationExtensionViewModel), typeof(PhotomanipulationExtension), new PropertyMetadata(ViewModelPropertyChangedCallback));

        public PhotomanipulationExtensionViewModel ViewModel
        {
            get => (PhotomanipulationExtensionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        public override BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
        {
            // Each call registers a new overlay view model with the extension view model, so it is
            // included in later Update passes.
            return new PhotomanipulationOverlay(imageDisplay, ViewModel.CreateNewOverlay(imageDisplay));
        }


        private static void ViewModelPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PhotomanipulationExtension viewer) return;

            // Setting the property to null does not clear the configured flag; only a non-null
            // value sets it.
            if (e.NewValue != null)
                viewer.IsOverlayConfigured = true;
        }
    }
}
