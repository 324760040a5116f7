/*
 * Holds integer X and Y offsets as objective settings; both start at zero and can be set only at
 * initialization.
 */
using MicroscopeCommon.Models.Settings;
using System.ComponentModel;

namespace Camera.Services.Devices.Models;

public record CameraDeviceObjectiveSettings() : IObjectiveSettings
{
    [DefaultValue(default(int))]
    public int OffsetX { get; init; } = 0;

    [DefaultValue(default(int))]
    public int OffsetY { get; init; } = 0;
}
