/*
 * Checks the shading correction factors against the component's view count, then passes them to
 * the component. Apply returns an error response on a count mismatch, and otherwise wraps the
 * result of SetShading in a BaseResponse.
 */
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Extensions.Result;
using SoftwareCommon.Models.Math;
using System.Collections.Immutable;

namespace ObjectiveBlock.Models.Commands
{
    internal class SetShadingCommand : BaseCommand<ObjectiveBlockComponent>
    {
        public override IResponse Apply(ObjectiveBlockComponent source, CancellationToken ct)
        {
            // Any value other than View1And2 counts as one view.
            var numberOfViews = source.AvailableViews == MicroscopeCommon.Models.ViewOptions.View1And2 ? 2 : 1;

            // Example: with View1And2 and one factor, the message reports (1) against (2) and
            // SetShading is never called.
            if (ShadingCorrectionFactors.Count != numberOfViews)
            {
                return new BaseResponse($"The number of shading correction factors ({ShadingCorrectionFactors.Count}) does not match the number of views ({numberOfViews}).");
            }

            return new BaseResponse(source.SetShading(ShadingCorrectionFactors));
        }
        /// <summary>
        /// Required at construction, and its count must match the view count checked in Apply.
        /// </summary>
        public required IImmutableList<Quad2D> ShadingCorrectionFactors { get; init; }
    }
}
