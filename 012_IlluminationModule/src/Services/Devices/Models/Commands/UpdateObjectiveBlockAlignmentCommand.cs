/*
 * Command that passes an illumination name to the device's UpdateObjectiveOffsets and wraps the
 * returned string in a response.
 */
using System.CodeDom.Compiler;
using MicroscopeCommon.Models.Commands;
using System.ComponentModel;
using System.Threading;
using IlluminationModule.Services.Devices;

namespace IlluminationModule.Services.Devices.Models.Commands;

internal class UpdateObjectiveBlockAlignmentCommand : BaseCommand<IlluminationModuleDevice>
{
    public UpdateObjectiveBlockAlignmentCommand( ) : base( ) { }


    [DefaultValue(null)]
    public string IlluminationName { get; init; }

    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
        // IlluminationName is not required and defaults to null, so null can reach the device
        // unchanged.
        return new BaseResponse(source.UpdateObjectiveOffsets(IlluminationName));
    }
}
