using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace AcquisitionController.Services.Devices.Models.Commands;

/// <summary>
/// Both settings are required and are passed to Acquire as given, without parsing.
/// </summary>
internal class AcquireCommand : BaseCommand<AcquisitionControllerDevice>
{
    public required string IlluminationSettings { get; init; }
    public required string ExposureSettings { get; init; }

    public override IResponse Apply( AcquisitionControllerDevice source, CancellationToken ct )
    {
        // The result of Acquire goes straight into the response. The command names no camera, so
        // both camera triggers fire.
        return new BaseResponse( source.Acquire( IlluminationSettings, ExposureSettings, true, true ) );
    }
}
