/*
 * Checks a requested sensor offset, applies it to the camera device, then saves it, reporting any
 * failure as a response message.
 */
using Camera.Services.Devices;
using MicroscopeCommon.Models.Commands;
using System;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands;

internal class OffsetSetCommand : BaseCommand<CameraDevice>
{
    public required int OffsetX { get; init; }
    public required int OffsetY { get; init; }

    public override IResponse Apply(CameraDevice source, CancellationToken ct)
    {
        // Negative offsets count by magnitude; for example, width 2048 with OffsetX -2040 leaves 8
        // px and is rejected.
        if (source.SensorWidth - Math.Abs(OffsetX) < 10 || source.SensorHeight - Math.Abs(OffsetY) < 10)
        {
            return new BaseResponse($"Offsets are not valid, resulting image size would be smaller than 10px.");
        }

        var r = source.OffsetSet(OffsetX, OffsetY);
        var errorM = source.SaveCameraOffset();
        // A save error replaces the offset result, even though the offset was already applied.
        if (errorM != null)
        {
            return new BaseResponse($"Could not save camera offset. {errorM}");
        }
       
        return new BaseResponse(r);
    }
}
