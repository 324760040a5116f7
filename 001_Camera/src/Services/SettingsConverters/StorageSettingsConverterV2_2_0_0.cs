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
/// Settings converter that converts the settings of the acquisition using the version 2.2.0 of the software and
/// before where the settings were a list of items.
/// </summary>
public class StorageSettingsConverterV2_2_0_0 : IUserSettingsConverter
{
    private const string ItemsProperty = "Items";
    private const string FormatProperty = "Format";

    /// <summary>
    /// Items stored with these formats are dropped rather than mapped to another format.
    /// </summary>
    private static readonly List<string> FormatsToRemove = ["TIFF Stack", "TIFF Image"];

    public Version TargetVersion => new(2, 2, 0, 0);

    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager logManager)
    {
        convertedJsonSettings = null;
        try
        {
            JsonObject jsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings)!;
            JsonArray items = (JsonArray)jsonObject[ItemsProperty]!;

            // Matches are collected first because removing from the JsonArray while enumerating it
            // would throw.
            List<JsonNode> nodesToRemove = [];
            foreach (JsonNode? item in items)
            {
                // Comparison is exact and case-sensitive; an item lacking a string Format throws
                // and fails the conversion.
                if (FormatsToRemove.Contains(item![FormatProperty]!.GetValue<string>()))
                {
                    nodesToRemove.Add(item);
                }
            }

            foreach (JsonNode node in nodesToRemove)
            {
                items.Remove(node);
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
