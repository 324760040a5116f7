/*
 * Init-only settings record for the image viewer component: a required stage name, an optional
 * name that defaults to null, and two required illumination angles.
 */
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;

namespace ImageViewer.Models.Settings;

public record ImageViewerComponentSettings : BaseComponentSettings<global::ImageViewer.ImageViewerComponent>
{
    public ImageViewerComponentSettings() : base()
    {
    }

    public required string StageXYZName { get; init; }

    [DefaultValue((string?)null)]
    public string? PhotomanName { get; init; }

    public required double Illumination1Angle { get; init; }

    public required double Illumination2Angle { get; init; }
}
