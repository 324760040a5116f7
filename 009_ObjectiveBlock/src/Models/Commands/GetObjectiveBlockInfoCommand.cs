/*
 * Answers an info query about the objective block component by copying its objective,
 * magnification, aperture, view and immersion values into a GetObjectiveBlockInfoResponse. When no
 * immersion medium is active, it instead returns a response that carries only an error message.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace ObjectiveBlock.Models.Commands;

internal class GetObjectiveBlockInfoCommand() : BaseCommand<ObjectiveBlockComponent>
{
    public override IResponse Apply(ObjectiveBlockComponent source, CancellationToken ct)
    {
        if(source.ActiveCurrentImmersionMedium is null)
        {
            return new GetObjectiveBlockInfoResponse("No immersion medium is currently selected.");
        }
        
        // Once a medium is active, the nullable optics values are read through .Value, so each
        // must be set at this point or the call throws.
        return new GetObjectiveBlockInfoResponse(null)
        {
            ObjectiveBlock = source.ObjectiveBlock,
            Objective = source.Objective,
            IsMultiImmersion = source.IsMultiImmersion,
            Views = source.AvailableViews,
            
            IlluminationMagnification = source.IlluminationMagnification!.Value,
            DetectionMagnification = source.DetectionMagnification!.Value,
            DetectionNumericalAperture = source.DetectionNumericalAperture!.Value,
            
            ImmersionMedium = source.ActiveCurrentImmersionMedium,
            RefractiveIndex = source.RefractiveIndex!.Value
        };
    }
}
