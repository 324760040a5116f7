/*
 * Looks up a named position settings item on the component and reports its name, XYZ offsets and
 * region. If no item has that name, it returns an error response instead.
 */
using MicroscopeCommon.Models.Commands;
using Photomanipulation.Models.Settings;

namespace Photomanipulation.Models.Commands;

class GetPositionCommand : BaseCommand<PhotomanipulationComponent>
{
    public required string Name { get; init; }


    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        var posSettings = source.PositionCoordinatesSettings.GetItem(Name);

        if (posSettings == null)
            return new BaseResponse($"Position settings '{Name}' does not exist.");

        // Reading under the item's lock keeps all values from one state, since SetPositionCommand
        // writes them under the same lock.
        lock (posSettings.ObjectLock) {
            return new GetPositionResponse {
                Name = posSettings.Name,
                OffsetX = posSettings.OffsetX,
                OffsetY = posSettings.OffsetY,
                OffsetZ = posSettings.OffsetZ,
                Region = posSettings.Region
            };
        }
    }   /* Apply() */
}   /* class GetPositionCommand */
