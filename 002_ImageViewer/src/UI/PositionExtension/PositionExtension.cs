/*
 * Adds stage-position actions to the image viewer: once a view model is assigned, the extension is
 * marked configured and builds one position overlay per image display.
 */
using System.Windows;
using System.Windows.Controls;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI.PositionExtension
{
    public class PositionExtension : BaseImageViewerExtension
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(PositionExtensionViewModel), typeof(PositionExtension), new PropertyMetadata(ViewModelPropertyChangedCallback));
        public PositionExtensionViewModel ViewModel
        {
            get => (PositionExtensionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }



        public override BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
        {
            // Each overlay gets its own view model tied to its display, so menu actions use that
            // display's coordinates.
            return new PositionOverlay(ViewModel.CreateNewOverlay(imageDisplay));
        }


        private static void ViewModelPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PositionExtension viewer) return;

            // Only a non-null view model sets the configured flag; clearing it leaves the flag as
            // it was.
            if (e.NewValue != null)
                viewer.IsOverlayConfigured = true;
        }
    }
}
