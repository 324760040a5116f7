/*
 * Reads the camera device's area-of-interest X and Y offsets and returns them in a response
 * record.
 */
using MicroscopeCommon.Models.Commands;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands
{
    internal class OffsetGetCommand : BaseCommand<CameraDevice>
    {
        public override IResponse Apply(CameraDevice source, CancellationToken ct)
        {
            // Both offsets are required members and the constructor lacks SetsRequiredMembers, so
            // this initializer must set both or the code will not compile.
            return new OffsetGetResponse
            {
                OffsetX = source.AOIOffsetX,
                OffsetY = source.AOIOffsetY
            };
        }
    }

    internal record class OffsetGetResponse : BaseResponse
    {
        public OffsetGetResponse() : base() { }

        public required int OffsetX { get; init; }
        public required int OffsetY { get; init; }
    }
}
