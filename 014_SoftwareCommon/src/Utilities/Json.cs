using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SoftwareCommon.Serializers.Settings.UserSettings;

namespace SoftwareCommon.Utilities;

/// <summary>
/// JSON files and strings with System.Text.Json. The Load and Save methods throw on error; the
/// Try methods return the error text instead, null meaning success.
/// </summary>
public static class Json
{
    /// <summary>
    /// Property names as written in C#, null properties left out, enums as numbers unless the
    /// type says otherwise.
    /// </summary>
    public static JsonSerializerOptions DefaultJsonOptions { get; } = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new UserSettingsListJsonConverter() },
    };

    public static T LoadFromJsonFile<T>(string file) => LoadFromJsonString<T>(File.ReadAllText(file));

    public static T LoadFromJsonString<T>(string json)
        => JsonSerializer.Deserialize<T>(json, DefaultJsonOptions) ?? throw new JsonException("The JSON holds null.");

    public static string? TryLoadFromJsonFile<T>(string file, out T? value)
        => Try(() => LoadFromJsonFile<T>(file), out value);

    public static string? TryLoadFromJsonString<T>(string json, out T? value)
        => Try(() => LoadFromJsonString<T>(json), out value);

    public static string? TryLoadFromJsonString(string json, Type type, out object? value)
        => Try(() => JsonSerializer.Deserialize(json, type, DefaultJsonOptions) ?? throw new JsonException("The JSON holds null."), out value);

    /// <summary>
    /// Writes value as its runtime type, replacing the file.
    /// </summary>
    public static void SaveToJsonFile(string file, object value)
        => File.WriteAllText(file, JsonSerializer.Serialize(value, value.GetType(), DefaultJsonOptions));

    /// <summary>
    /// Sets one top-level string property of the JSON object in file and keeps the others. Throws
    /// if the file is missing or does not hold an object.
    /// </summary>
    public static void SetProperty(string file, string propertyName, string value)
    {
        var jsonObject = LoadObject(file);
        jsonObject[propertyName] = value;
        File.WriteAllText(file, jsonObject.ToJsonString(DefaultJsonOptions));
    }

    /// <summary>
    /// Reads one top-level property without reading the whole settings type.
    /// </summary>
    public static string? TryGetProperty<T>(string file, string propertyName, out T? value)
        => Try(() => (LoadObject(file)[propertyName] ?? throw new JsonException($"Property '{propertyName}' does not exist in '{file}'."))
            .Deserialize<T>(DefaultJsonOptions)!, out value);

    private static JsonObject LoadObject(string file)
        => JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? throw new JsonException($"'{file}' does not hold a JSON object.");

    private static string? Try<T>(Func<T> load, out T? value)
    {
        try
        {
            value = load();
            return null;
        }
        catch (Exception ex)
        {
            value = default;
            return ex.Message;
        }
    }
}
