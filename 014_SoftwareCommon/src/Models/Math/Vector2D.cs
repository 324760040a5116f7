/*
 * A vector of two doubles stored in JSON as [x, y]; a tuple converts to it only by explicit cast.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector2DJsonConverter))]
public readonly record struct Vector2D(double X, double Y)
{
    public static explicit operator Vector2D((double X, double Y) t) => new(t.X, t.Y);
}

internal sealed class Vector2DJsonConverter() : ArrayJsonConverter<Vector2D, double>(2, v => [v.X, v.Y], a => new(a[0], a[1]));
