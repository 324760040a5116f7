/*
 * Success response carrying sensor width and height, which stay required because the plain
 * constructor does not set them, plus an optional temperature that defaults to null.
 */
using MicroscopeCommon.Models.Commands;
using System.ComponentModel;

namespace Camera.Services.Devices.Models.Commands;

internal record GetSensorInfoResponse : BaseResponse
{
    public GetSensorInfoResponse() : base()
    {
    }

    public required int Width { get; init; }

    public required int Height { get; init; }

    [DefaultValue(null)]
    public double? Temperature { get; init; }
}
