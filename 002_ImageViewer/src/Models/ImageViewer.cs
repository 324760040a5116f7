using System.Collections.Immutable;
using ImageIO.Services.ImageProviders;

namespace ImageViewer.Models;

/// <summary>
/// The displays that show the camera's images. It has one display, which is also the selected
/// one; the view shown in it is chosen through its dataset position.
/// </summary>
public class ImageViewer
{
    public ImageViewer()
    {
        Displays = ImmutableList.Create(new ImageDisplay());
        SelectedDisplay = Displays[0];
    }

    public IImmutableList<ImageDisplay> Displays { get; }

    public ImageDisplay? SelectedDisplay { get; }

    /// <summary>
    /// Called by the camera from its device thread when a new series starts; the displays read
    /// from the provider on their next update.
    /// </summary>
    public void SetAllDisplayProvider(IImageProvider provider)
    {
        foreach (ImageDisplay display in Displays)
            display.Provider = provider;
    }
}
