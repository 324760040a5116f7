/*
 * Reads the device's two current tilt factors and returns them in a dedicated response, one value
 * per illumination.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace AcquisitionController.Services.Devices.Models.Commands;

internal class GetTiltFactorsCommand : BaseCommand<AcquisitionControllerDevice>
{
    public override IResponse Apply( AcquisitionControllerDevice source, CancellationToken ct )
    {
        // Both values come straight from the device properties when the command is applied;
        // nothing is changed or saved.
        return new GetTiltFactorsResponse()
        {
            Illumin1TiltFactor = source.Illumin1TiltFactor,
            Illumin2TiltFactor = source.Illumin2TiltFactor,
        };
    }
}

/// <summary>
/// Extends BaseResponse with two required values, so both must be set when it is built.
/// </summary>
internal record GetTiltFactorsResponse : BaseResponse
{
    public required double Illumin1TiltFactor { get; init; }
    public required double Illumin2TiltFactor { get; init; }
}
