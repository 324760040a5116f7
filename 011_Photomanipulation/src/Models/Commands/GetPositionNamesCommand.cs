/*
 * Returns the names of all position settings on the component as an immutable list, which are the
 * names GetPositionCommand and SetPositionCommand accept.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Models.Commands;

namespace Photomanipulation.Models.Commands;

class GetPositionNamesCommand : BaseCommand<PhotomanipulationComponent>
{
    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        return new GetPositionNamesResponse {
            Names = source.PositionCoordinatesSettings.Names
        };
    }   /* Apply() */
}   /* class GetPositionNamesCommand */


record GetPositionNamesResponse : BaseResponse
{
    public required IImmutableList<string> Names { get; init; }
}   /* GetPositionNamesResponse() */
