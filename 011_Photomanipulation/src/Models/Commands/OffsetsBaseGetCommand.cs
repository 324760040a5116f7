/*
 * Returns the component's base offsets as held in BaseOffsetsInternal, with no lock or lookup;
 * OffsetsBaseSetCommand is the command that replaces them.
 */
using MicroscopeCommon.Models.Commands;

namespace Photomanipulation.Models.Commands;

class OffsetsBaseGetCommand : BaseCommand<PhotomanipulationComponent>
{
    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        return new OffsetsBaseGetResponse {
            OffsetsBase = source.BaseOffsetsInternal
        };
    }   /* Apply() */
}   /* class OffsetsBaseGetCommand */


record OffsetsBaseGetResponse : BaseResponse
{
    public required BaseOffsets OffsetsBase { get; init; }
}   /* OffsetsBaseGetResponse() */
