using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

/// <summary>
/// A point whose coordinates may each be unknown (null).
/// </summary>
[JsonConverter(typeof(Vector3NDJsonConverter))]
public readonly record struct Vector3ND(double? X, double? Y, double? Z)
{
    public static implicit operator Vector3ND((double? X, double? Y, double? Z) t) => new(t.X, t.Y, t.Z);
}

internal sealed class Vector3NDJsonConverter() : ArrayJsonConverter<Vector3ND, double?>(3, v => [v.X, v.Y, v.Z], a => new(a[0], a[1], a[2]));
