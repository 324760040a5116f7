/*
 * An immutable integer 3D point, serialized through a converter that maps it to and from the int
 * array [X, Y, Z].
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector3IJsonConverter))]
public readonly record struct Vector3I(int X, int Y, int Z)
{
    public static explicit operator Vector3I((int X, int Y, int Z) t) => new(t.X, t.Y, t.Z);
}

internal sealed class Vector3IJsonConverter() : ArrayJsonConverter<Vector3I, int>(3, v => [v.X, v.Y, v.Z], a => new(a[0], a[1], a[2]));
