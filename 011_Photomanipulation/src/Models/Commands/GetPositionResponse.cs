/*
 * Carries the values GetPositionCommand reads from one position settings item: its name, offsets
 * on three axes and the region name it uses.
 */
using MicroscopeCommon.Models.Commands;

namespace Photomanipulation.Models.Commands;

record GetPositionResponse : BaseResponse
{
    public required string Name { get; init; }
    public required double OffsetX { get; init; }
    public required double OffsetY { get; init; }
    public required double OffsetZ { get; init; }
    public required string Region { get; init; }
}   /* GetPositionResponse() */
