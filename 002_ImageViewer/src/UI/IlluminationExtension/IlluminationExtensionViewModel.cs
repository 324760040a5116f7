/*
 * Reads both illumination angles from the settings once, at construction, into get-only
 * properties.
 */
using ImageViewer.Models.Settings;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.IlluminationExtension;

public class IlluminationExtensionViewModel(ImageViewerComponentSettings settings) : BaseViewModel
{
    public double Illumination1Angle { get; } = settings.Illumination1Angle;

    public double Illumination2Angle { get; } = settings.Illumination2Angle;
}
