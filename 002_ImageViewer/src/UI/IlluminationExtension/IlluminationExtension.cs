/*
 * Connects the illumination overlay to the image viewer. Setting the view model dependency
 * property to a non-null value marks the overlay as configured. Each generated overlay is built
 * from the given image display and the view model held at that moment.
 */
using System.Windows;
using ImageViewer.UI.Extensions;
using ImageViewer.UI.Main;

namespace ImageViewer.UI.IlluminationExtension;

public class IlluminationExtension : BaseImageViewerExtension
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(IlluminationExtensionViewModel),
        typeof(IlluminationExtension),
        new PropertyMetadata(ViewModelPropertyChangedCallback));

    public IlluminationExtensionViewModel ViewModel
    {
        get => (IlluminationExtensionViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public override BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
    {
        return new IlluminationOverlay(imageDisplay, ViewModel);
    }

    private static void ViewModelPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not IlluminationExtension box)
        {
            return;
        }

        // Setting the view model back to null leaves IsOverlayConfigured unchanged.
        if (e.NewValue != null)
        {
            box.IsOverlayConfigured = true;
        }
    }
}
