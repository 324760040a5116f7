/*
 * Replaces the component's base offsets with the given value in one assignment, with no range
 * check, and always answers with a plain success response.
 */
using MicroscopeCommon.Models.Commands;

namespace Photomanipulation.Models.Commands;

class OffsetsBaseSetCommand : BaseCommand<PhotomanipulationComponent>
{
    public required BaseOffsets OffsetsBase { get; init; }


    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        source.BaseOffsetsInternal = OffsetsBase;

        return new BaseResponse();
    }   /* Apply() */
}   /* class OffsetsBaseSetCommand */
