/*
 * Holds the region values GetRegionCommand copies from one RegionUserSettings item, with one
 * property for each stored setting.
 */
using System.Text.Json.Serialization;
using MicroscopeCommon.Models.Commands;

namespace Photomanipulation.Models.Commands;

record GetRegionResponse : BaseResponse
{
    public required string Name { get; init; }

    /// <summary>
    /// The enum is written to JSON as its name, for example "Line", rather than as a number.
    /// </summary>
    [JsonConverter(typeof (JsonStringEnumConverter))]
    public required RegionType Type { get; init; }
    public required double Width { get; init; }
    public required double Height { get; init; }
    public required double StepSize { get; init; }
    public required double Rotation { get; init; }
    public required int ExposureTime { get; init; }
    public required int Repetitions { get; init; }
}   /* GetRegionResponse() */
