using System.Collections.Immutable;
using System.Threading;
using ImageIO.Services.ImageProviders.ImageBuffer;
using MicroscopeCommon.Models;
using MicroscopeCommon.Services.Drivers;

namespace Camera.Services.Drivers;

/// <summary>
/// A camera with one sensor per view. Methods return null on success, or an error text.
/// </summary>
public interface ICameraDriver : IDeviceDriver
{
    int SensorWidth { get; }
    int SensorHeight { get; }

    int AOIOffsetX { get; }
    int AOIOffsetY { get; }
    int AOIWidth { get; }
    int AOIHeight { get; }

    string? ReadSensorTemperature(out double t);

    /// <summary>
    /// Sets the area of interest; the size is clipped to the sensor given the offset.
    /// </summary>
    string? SetAOI(int width, int height, int offsetX, int offsetY);

    /// <summary>
    /// Arms a continuous, externally triggered capture on the named cameras.
    /// </summary>
    string? AcquireInitialize(bool camera1, bool camera2);

    /// <summary>
    /// For each stack, frame and channel (and view) waits for the next frame and writes it to the
    /// buffer. Called on the device thread after AcquireInitialize.
    /// </summary>
    string? Acquire(int frames, IImmutableList<IImmutableList<int>> channelSequence, ImageBuffer buffer,
        bool view1, bool view2, IImmutableList<IImmutableList<int>> cameraSequence, CancellationToken cancellationToken);

    /// <summary>
    /// The Jetraw calibration identifier matching the camera used for the views, null when none.
    /// </summary>
    string? GetJetrawIdentifier(IImmutableList<string> identifiers, ViewOptions? views = null);
}
