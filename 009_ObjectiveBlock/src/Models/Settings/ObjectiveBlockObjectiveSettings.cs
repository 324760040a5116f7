/*
 * Describes one objective as loaded from settings: its name, multi-immersion flag, magnifications,
 * detection aperture, optional reference refractive indices and supported views.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Settings;

namespace ObjectiveBlock.Models.Settings;

public record ObjectiveBlockObjectiveSettings : IObjectiveSettings
{
    public required string Objective { get; init; }
    public required bool IsMulti { get; init; }
    /// <summary>
    /// Members marked DefaultValue are not required, so when they are omitted they keep false or
    /// null.
    /// </summary>
    [DefaultValue(false)]
    public bool CanPhotomanipulate { get; init; }
    public required double IlluminationMagnification { get; init; }
    [DefaultValue(null)]
    public double? IlluminationReferenceRI { get; init; }
    public required double DetectionMagnification { get; init; }
    public required double DetectionNumericalAperture { get; init; }
    [DefaultValue(null)]
    public double? DetectionReferenceRI { get; init; }
    
    /// <summary>
    /// Views is read and written as enum names rather than numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ViewOptions Views { get; init; }
}
