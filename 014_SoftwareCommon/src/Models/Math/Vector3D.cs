/*
 * A vector of three doubles stored in JSON as [x, y, z], read back only from three-element arrays;
 * tuples convert to it implicitly.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector3DJsonConverter))]
public readonly record struct Vector3D(double X, double Y, double Z)
{
    public static implicit operator Vector3D((double X, double Y, double Z) t) => new(t.X, t.Y, t.Z);
}

internal sealed class Vector3DJsonConverter() : ArrayJsonConverter<Vector3D, double>(3, v => [v.X, v.Y, v.Z], a => new(a[0], a[1], a[2]));
