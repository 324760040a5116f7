using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Brings the JSON of a user settings list up to date: the converters run in order of
/// TargetVersion, each only while the list's version is unknown or older, and the list is then
/// stamped with that TargetVersion (item converters do not stamp it themselves).
/// </summary>
public class UserSettingsConversionManager
{
    private readonly IImmutableList<IUserSettingsConverter> _converters;

    public UserSettingsConversionManager(IImmutableList<IUserSettingsConverter> converters)
    {
        _converters = converters.OrderBy(c => c.TargetVersion).ToImmutableList();
    }

    public bool NeedConversion(string jsonSettings) => _converters.Any(c => IsOlder(c.GetVersion(jsonSettings), c.TargetVersion));

    /// <summary>
    /// Null on success, with the up-to-date JSON in convertedJsonSettings (the input itself when
    /// nothing ran); else the first converter's error.
    /// </summary>
    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager)
    {
        convertedJsonSettings = jsonSettings;
        foreach (var converter in _converters)
        {
            if (!IsOlder(converter.GetVersion(convertedJsonSettings), converter.TargetVersion)) continue;

            var error = converter.Convert(convertedJsonSettings, out var converted, logManager);
            if (error != null)
            {
                convertedJsonSettings = null;
                return error;
            }

            var jsonObject = JsonNode.Parse(converted!)!.AsObject();
            jsonObject["Version"] = converter.TargetVersion.ToString();
            convertedJsonSettings = jsonObject.ToJsonString(Json.DefaultJsonOptions);
        }

        return null;
    }

    private static bool IsOlder(Version? version, Version targetVersion) => version == null || version < targetVersion;
}
