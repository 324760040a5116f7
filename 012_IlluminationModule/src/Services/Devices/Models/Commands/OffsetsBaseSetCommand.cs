/*
 * Passes a whole list of base offsets to the device and turns the result into a response. A
 * non-null string from SetBaseOffsets becomes the error message, and null means success.
 */
using System.Threading;
using System.Collections.Immutable;

using IlluminationModule.Services.Devices;
using IlluminationModule.Services.Devices.Models;
using IlluminationModule.Models;
using MicroscopeCommon.Models.Commands;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    internal class OffsetsBaseSetCommand : BaseCommand<IlluminationModuleDevice>
    {
        public required IImmutableList<BaseOffsets> OffsetsBase { get; init; }

        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            // This command does no checking of the list itself.
            string? errorMessage = source.SetBaseOffsets(OffsetsBase);
            if(errorMessage != null)
            {
                return new BaseResponse(errorMessage);
            }
            else
            {
                return new BaseResponse();
            }
        }
    }
}
