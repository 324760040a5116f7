/*
 * Settings record for the objective block component that adds a required StageXYZName string.
 */
using MicroscopeCommon.Models.Settings;

namespace ObjectiveBlock.Models.Settings;

public record ObjectiveBlockComponentSettings : BaseComponentSettings<ObjectiveBlockComponent>
{
    public required string StageXYZName { get; init; }
}
