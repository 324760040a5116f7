using SoftwareCommon.Models.Math;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace StageXYZ.Models.Settings;

/// <summary>
/// One XY range marker: the edge or corner it marks and its coordinates. Type is stored as its
/// member name, so renaming an enum member breaks stored JSON, but reordering does not.
/// </summary>
public record RangeXYMarker(
    // The type of the marker.
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    RangeXYMarker.RangeXYMarkerType Type,
    // The coordinates of the marker.
    Vector3ND Coordinates)
{
    /// <summary>
    /// Specifies the <see cref="Type"/> of a range XY marker.
    /// </summary>
    public enum RangeXYMarkerType
    {
        MinX,
        MinXMinY,
        MinXMaxY,
        MaxX,
        MaxXMinY,
        MaxXMaxY,
        MinY,
        MaxY
    }
}
