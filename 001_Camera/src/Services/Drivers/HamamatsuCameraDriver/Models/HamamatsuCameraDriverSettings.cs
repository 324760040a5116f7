using System.ComponentModel;
using MicroscopeCommon.Models.Settings;

namespace Camera.Services.Drivers.HamamatsuCameraDriver.Models;

/// <summary>
/// Settings for HamamatsuCameraDriver. A camera identifier is matched as a substring of the
/// camera's serial number; a null identifier means that view has no camera.
/// </summary>
public class HamamatsuCameraDriverSettings : BaseDriverSettings<HamamatsuCameraDriver>
{
    /// <summary>
    /// Identifier of View 1 camera #1.
    /// </summary>
    [DefaultValue(null)]
    public string? View1Camera1 { get; init; }

    /// <summary>
    /// The `View1Camera1` camera is flipped vertically.
    /// </summary>
    [DefaultValue(false)]
    public bool View1Camera1FlipVertically { get; init; }

    /// <summary>
    /// Identifier of View 2 camera #1.
    /// </summary>
    [DefaultValue(null)]
    public string? View2Camera1 { get; init; }

    /// <summary>
    /// The `View2Camera1` camera is flipped vertically.
    /// </summary>
    [DefaultValue(false)]
    public bool View2Camera1FlipVertically { get; init; }

    /// <summary>
    /// Number of images in a camera buffer.
    /// </summary>
    public required int BufferLength { get; init; }

    /// <summary>
    /// Physical width of camera sensor in pixels.
    /// </summary>
    public required int SensorWidth { get; init; }

    /// <summary>
    /// Physical height of camera sensor in pixels.
    /// </summary>
    public required int SensorHeight { get; init; }
}
