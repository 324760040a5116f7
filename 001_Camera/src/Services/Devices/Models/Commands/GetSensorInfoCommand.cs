/*
 * Reports the device's current sensor width, height and temperature in a single response, without
 * taking any parameters.
 */
using MicroscopeCommon.Models.Commands;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands;

public class GetSensorInfoCommand : BaseCommand<CameraDevice>
{
    public override IResponse Apply(CameraDevice source, CancellationToken ct)
    {
        // Output the information
        return new GetSensorInfoResponse()
        {
            Width = source.SensorWidth,
            Height = source.SensorHeight,
            Temperature = source.SensorTemperature,
        };
    }
}
