/*
 * Passes two optional tilt factors to the device and wraps its result in a plain response.
 */
using System.ComponentModel;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace AcquisitionController.Services.Devices.Models.Commands;

internal class SetTiltFactorsCommand : BaseCommand<AcquisitionControllerDevice>
{
    /// <summary>
    /// Null is the default, so a request may leave out either factor; nulls go to SetTiltFactors
    /// unchanged.
    /// </summary>
    [DefaultValue( null )]
    public double? Illumin1TiltFactor { get; init; }
    [DefaultValue( null )]
    public double? Illumin2TiltFactor { get; init; }

    public override IResponse Apply( AcquisitionControllerDevice source, CancellationToken ct )
    {
        return new BaseResponse( source.SetTiltFactors(
            Illumin1TiltFactor,
            Illumin2TiltFactor ) );
    }
}
