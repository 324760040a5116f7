/*
 * Reports the names of all region settings on the component; SetPositionCommand accepts only these
 * names for a position's Region.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Models.Commands;

namespace Photomanipulation.Models.Commands;

class GetRegionNamesCommand : BaseCommand<PhotomanipulationComponent>
{
    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        return new GetRegionNamesResponse {
            Names = source.RegionSettings.Names
        };
    }   /* Apply() */
}   /* class GetRegionNamesCommand */


record GetRegionNamesResponse : BaseResponse
{
    public required IImmutableList<string> Names { get; init; }
}   /* GetRegionNamesResponse() */
