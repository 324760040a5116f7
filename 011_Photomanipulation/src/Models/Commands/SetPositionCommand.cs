/*
 * Changes chosen fields of a named position settings item and, on request, the component's active
 * copy of it. Each offset and the region are optional, so a null field keeps its current value.
 * All checks run before any write, so a rejected request leaves the stored item unchanged.
 */
using System.ComponentModel;
using System.Linq;
using MicroscopeCommon.Models.Commands;
using Photomanipulation.Models.Settings;

namespace Photomanipulation.Models.Commands;

class SetPositionCommand : BaseCommand<PhotomanipulationComponent>
{
    public required string Name { get; init; }

    /// <summary>
    /// Null means leave OffsetX unchanged; the same holds for the other optional offsets and the
    /// region.
    /// </summary>
    [DefaultValue(null)]
    public double? OffsetX { get; init; }

    [DefaultValue(null)]
    public double? OffsetY { get; init; }

    [DefaultValue(null)]
    public double? OffsetZ { get; init; }

    [DefaultValue(null)]
    public string? Region { get; init; }

    [DefaultValue(false)]
    public bool ApplyNow { get; init; }


    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        var posSettings = source.PositionCoordinatesSettings.GetItem(Name);

        if (posSettings == null)
            return new BaseResponse($"Position settings '{Name}' does not exist.");
        else if (OffsetX is < -500 or > 500)
            return new BaseResponse($"OffsetX value '{OffsetX}' must be between -500 and 500 micrometers.");
        else if (OffsetY is < -500 or > 500)
            return new BaseResponse($"OffsetY value '{OffsetY}' must be between -500 and 500 micrometers.");
        else if (OffsetZ is < -500 or > 500)
            return new BaseResponse($"OffsetZ value '{OffsetZ}' must be between -500 and 500 micrometers.");
        else if (Region != null && !source.RegionSettings.Names.Contains(Region))
            return new BaseResponse($"Region settings '{Region}' does not exist.");

        lock (posSettings.ObjectLock) {
            if (OffsetX != null) posSettings.OffsetX = OffsetX.Value;
            if (OffsetY != null) posSettings.OffsetY = OffsetY.Value;
            if (OffsetZ != null) posSettings.OffsetZ = OffsetZ.Value;
            if (Region != null) posSettings.Region = Region;
        }

        // The active settings are looked up only after the stored item has been written. An error
        // here is therefore returned with the stored values already changed.
        if (ApplyNow) {
            var activeSettings = source.GetActivePositionSettings(Name);

            if (activeSettings == null)
                return new BaseResponse($"Active position settings '{Name}' does not exist.");

            lock (activeSettings.ObjectLock) {
                if (OffsetX != null) activeSettings.OffsetX = OffsetX.Value;
                if (OffsetY != null) activeSettings.OffsetY = OffsetY.Value;
                if (OffsetZ != null) activeSettings.OffsetZ = OffsetZ.Value;
                if (Region != null) activeSettings.Region = Region;
            }
        }

        return new BaseResponse();
    }   /* Apply() */
}   /* class SetPositionCommand */
