using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace Camera.Services.SettingsConverters;

/// <summary>
/// Settings converter that converts the camera settings to version 3.0.0.
/// </summary>
public class CameraSettingsConverterV3_0_0 : IUserSettingsConverter
{
    private const string ItemsProperty = "Items";
    private const string MagFactorProperty = "MagFactor";

    public Version TargetVersion => new(3, 0, 0);

    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager = null)
    {
        // Success is a null return with the output set; on any failure the output stays null and
        // the exception message is returned instead.
        convertedJsonSettings = null;
        try
        {
            JsonObject jsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings)!;
            JsonArray items = jsonObject[ItemsProperty]!.AsArray();
            foreach (JsonNode? item in items)
            {
                // Removing an absent MagFactor does nothing, but a null item or a missing Items
                // array throws, and that is reported through the catch.
                item!.AsObject().Remove(MagFactorProperty);
            }
            convertedJsonSettings = JsonSerializer.Serialize(jsonObject, Json.DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            logManager?.Error($"Error converting camera settings to version {TargetVersion}", ex);
            return ex.Message;
        }
        return null;
    }

    public Version? GetVersion(string jsonSettings)
    {
        // This version had version 2.0 and the settings were a list of settings.
        return new UserSettingsListConverterV2_2_0_0().GetVersion(jsonSettings);
    }
}
