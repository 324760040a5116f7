using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.Main;

/// <summary>
/// How a display draws its image: the zoom (screen pixels per image pixel) and the size of the
/// image in pixels (null before the first image). Overlays draw in image pixels and read both.
/// </summary>
public class ViewTransformViewModel : BaseViewModel
{
    private double _zoom = 1;
    private Vector2I? _imageSize;

    public double Zoom
    {
        get => _zoom;
        set => SetProperty(ref _zoom, value);
    }

    public Vector2I? ImageSize
    {
        get => _imageSize;
        set => SetProperty(ref _imageSize, value);
    }
}
