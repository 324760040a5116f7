using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Math;

/// <summary>
/// Writes a vector as a JSON array of its coordinates ([x, y, z]) and reads it back.
/// </summary>
internal abstract class ArrayJsonConverter<T, E>(int length, Func<T, E[]> toArray, Func<E[], T> fromArray) : JsonConverter<T>
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var values = JsonSerializer.Deserialize<E[]>(ref reader, options);
        if (values?.Length != length) throw new JsonException($"{typeof(T).Name} needs an array of {length} values.");
        return fromArray(values);
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, toArray(value), options);
}
