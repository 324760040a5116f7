/*
 * Command that passes a name and six alignment values for an objective block to the device's
 * SetObjectiveOffsets. Each value may be null and is passed on as it stands.
 */
using System.CodeDom.Compiler;
using MicroscopeCommon.Models.Commands;
using System.ComponentModel;
using System.Threading;
using IlluminationModule.Services.Devices;

namespace IlluminationModule.Services.Devices.Models.Commands;

internal class SetObjectiveBlockAlignmentCommand : BaseCommand<IlluminationModuleDevice>
{
    public SetObjectiveBlockAlignmentCommand( ) : base( ) { }


    public required string Name { get; init; }

    [DefaultValue(null)]
    public double? TranslationX { get; init; }

    [DefaultValue(null)]
    public double? RotationX { get; init; }

    [DefaultValue(null)]
    public double? MinRotationX { get; init; }

    [DefaultValue(null)]
    public double? MaxRotationX { get; init; }

    [DefaultValue(null)]
    public double? TranslationZ { get; init; }

    [DefaultValue(null)]
    public double? RotationZ { get; init; }

    public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
    {
        // The string that SetObjectiveOffsets returns becomes the response's message. The command
        // makes no checks of its own, so range checks and the handling of null rest with the
        // device.
        return new BaseResponse(source.SetObjectiveOffsets(Name, TranslationX, RotationX, MinRotationX, MaxRotationX, TranslationZ, RotationZ));
    }
}
