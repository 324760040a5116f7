/*
 * A vector of two integers stored in JSON as [x, y]; other lengths throw on read.
 */
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

[JsonConverter(typeof(Vector2IJsonConverter))]
public readonly record struct Vector2I(int X, int Y);

internal sealed class Vector2IJsonConverter() : ArrayJsonConverter<Vector2I, int>(2, v => [v.X, v.Y], a => new(a[0], a[1]));
