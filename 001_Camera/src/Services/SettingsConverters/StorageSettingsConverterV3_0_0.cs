/*
 * Upgrades stored storage settings to version 3.0.0 by renaming the old "OME-TIFF Stack" format
 * value to "OMETiffStack" in each Items entry that uses it, then reserializing with the shared
 * JSON options. All other entries and formats are left unchanged. Any error produces a returned
 * message and a null output.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace Camera.Services.SettingsConverters;

/// <summary>
/// Settings converter that converts the storage settings to version 3.0.0.
/// </summary>
public class StorageSettingsConverterV3_0_0 : IUserSettingsConverter
{
    private const string ItemsProperty = "Items";
    private const string FormatProperty = "Format";

    private const string OldOMETIFFStackFormat = "OME-TIFF Stack";
    private const string NewOMETIFFStackFormat = "OMETiffStack";

    public Version TargetVersion => new(3, 0, 0);

    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager logManager)
    {
        convertedJsonSettings = null;
        try
        {
            JsonObject jsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings)!;
            foreach (JsonNode? item in (JsonArray)jsonObject[ItemsProperty]!)
            {
                // GetValue throws if Format is missing or is not a string. That exception is
                // caught below and aborts the whole conversion, so no partial result is produced.
                if (item![FormatProperty]!.GetValue<string>() == OldOMETIFFStackFormat)
                {
                    // Only a property of the item is replaced, so the change does not disturb
                    // iteration over the array.
                    item[FormatProperty] = NewOMETIFFStackFormat;
                }
            }
            convertedJsonSettings = JsonSerializer.Serialize(jsonObject, Json.DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            logManager?.Error($"Error converting storage settings to version {TargetVersion}", ex);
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
