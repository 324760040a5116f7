/*
 * Holds the software camera's configured default AOI size, exposure and full sensor size, all of
 * which are required when the settings are loaded.
 */
using MicroscopeCommon.Models.Settings;

namespace Camera.Services.Drivers.SoftwareCameraDriver;

public class SoftwareCameraDriverSettings : BaseDriverSettings<SoftwareCameraDriver>
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Exposure { get; init; }
    public required int SensorWidth { get; init; }
    public required int SensorHeight { get; init; }
}
