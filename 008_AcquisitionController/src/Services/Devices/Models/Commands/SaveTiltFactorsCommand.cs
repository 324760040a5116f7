/*
 * Asks the device to save its tilt factors and wraps the device's result in a plain response.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace AcquisitionController.Services.Devices.Models.Commands;

internal class SaveTiltFactorsCommand : BaseCommand<AcquisitionControllerDevice>
{
    public override IResponse Apply( AcquisitionControllerDevice source, CancellationToken ct )
    {
        return new BaseResponse( source.SaveTiltFactors() );
    }
}
