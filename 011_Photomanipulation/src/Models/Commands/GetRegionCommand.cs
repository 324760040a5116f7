/*
 * Looks up a named region settings item on the component and returns its shape, size, step,
 * rotation, exposure and repetitions. If the name is unknown, it returns an error response
 * instead.
 */
using MicroscopeCommon.Models.Commands;
using Photomanipulation.Models.Settings;

namespace Photomanipulation.Models.Commands;

class GetRegionCommand : BaseCommand<PhotomanipulationComponent>
{
    public required string Name { get; init; }


    public override IResponse Apply(PhotomanipulationComponent source, CancellationToken ct)
    {
        var settings = source.RegionSettings.GetItem(Name);

        if (settings == null)
            return new BaseResponse($"Region settings '{Name}' does not exist.");

        // Taken so the eight values are read together and not torn by a writer holding the same
        // lock.
        lock (settings.ObjectLock) {
            return new GetRegionResponse {
                Name = settings.Name,
                Type = settings.Type,
                Width = settings.Width,
                Height = settings.Height,
                StepSize = settings.StepSize,
                Rotation = settings.Rotation,
                ExposureTime = settings.ExposureTime,
                Repetitions = settings.Repetitions
            };
        }
    }   /* Apply() */
}   /* class GetRegionCommand */
