/*
 * A converter factory that claims every type derived from a closed UserSettingsList<T> and builds
 * a write-only converter typed with that list type and its item type. Writing takes the list's
 * synchronized snapshot of items and serializes each one under its own lock. It then appends the
 * entry assembly's version.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Settings.UserSettings;

namespace SoftwareCommon.Serializers.Settings.UserSettings;

/// <summary>
/// Writes a UserSettingsList as {"Items": [...], "Version": application version}, so the user
/// settings converters of the next start find it up to date. Lists are read in place by
/// FileSettingsManager.LoadUserSettingsList, never created from JSON.
/// </summary>
public class UserSettingsListJsonConverter : JsonConverterFactory
{
    /// <summary>
    /// Because GetItemType walks base types, subclasses such as
    /// SynchronizedUserSettingsList&lt;T&gt; are claimed too.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => GetItemType(typeToConvert) != null;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(ListConverter<,>).MakeGenericType(typeToConvert, GetItemType(typeToConvert)!))!;

    /// <summary>
    /// Returns the type argument of the first UserSettingsList&lt;&gt; found up the base chain, or
    /// null, which makes CanConvert false.
    /// </summary>
    private static Type? GetItemType(Type? type)
    {
        for (; type != null; type = type.BaseType)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(UserSettingsList<>)) return type.GetGenericArguments()[0];
        }

        return null;
    }

    private class ListConverter<L, T> : JsonConverter<L> where L : UserSettingsList<T> where T : UserSettingsItem
    {
        public override L Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => throw new NotSupportedException("User settings lists are loaded in place by FileSettingsManager.LoadUserSettingsList.");

        public override void Write(Utf8JsonWriter writer, L value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Items");
            writer.WriteStartArray();
            foreach (var item in value.GetItems())
            {
                // Serializing by item.GetType() writes the derived item's own properties, not only
                // those of T. The item's ObjectLock is held while it is written.
                lock (item.ObjectLock) JsonSerializer.Serialize(writer, item, item.GetType(), options);
            }
            writer.WriteEndArray();
            // With no entry assembly or no version, the value is null and is written as JSON null.
            writer.WriteString("Version", Assembly.GetEntryAssembly()?.GetName().Version?.ToString());
            writer.WriteEndObject();
        }
    }
}
