/*
 * Init-only configuration for a camera component: buffer and channel counts, sensor pixel size,
 * dark offset, and the names of the stage, image viewer and objective block it refers to; each
 * property lacking a default must be set at construction.
 */
using MicroscopeCommon.Models.Settings;
using System.ComponentModel;

namespace Camera.Models.Settings;

public record CameraComponentSettings : BaseComponentSettings<CameraComponent>
{
    #region Public Properties

    public required int BufferLength { get; init; }

    public required int Channels { get; init; }

    /// <summary>
    /// The initializer supplies the default of one; the attribute only declares it.
    /// </summary>
    [DefaultValue(1)]
    public int Views { get; init; } = 1;

    [DefaultValue(1)]
    public int Cameras { get; init; } = 1;

    public required double SensorPixelSize { get; init; }

    public required int DarkOffset { get; init; }

    /// <summary>
    /// Stage name
    /// </summary>
    public required string StageXYZName { get; init; }

    /// <summary>
    /// Image Viewer name
    /// </summary>
    public required string ImageViewerName { get; init; }

    /// <summary>
    /// ObjectiveBlock name
    /// </summary>
    public required string ObjectiveBlockName { get; init; }

    #endregion Public Properties
}
