/*
 * Upgrades region user settings JSON to version 3.1.0 by making sure the Items array holds at
 * least one Rectangle and one Ellipse region. For each missing type it appends a 10×10 entry with
 * exposure 200, step 1 and rotation 0. Convert returns null on success, with the rewritten JSON in
 * the out parameter. On failure it returns the exception message and leaves the out parameter
 * null. Version detection is handed to the V2_2_0_0 list converter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace Photomanipulation.Services.SettingsConverters
{
    public class RegionSettingsConverterV3_1_0 : IUserSettingsConverter
    {
        public Version TargetVersion => new(3, 1, 0);

        public string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager logManager)
        {
            convertedJsonSettings = null;
            try
            {
                JsonObject node = Json.LoadFromJsonString<JsonObject>(jsonSettings);

                // Only whether a type is present matters; items of other types are left as they
                // are, and existing rectangles or ellipses are never changed.
                bool existRectangle = false;
                bool existElipse = false;

                // A missing Items key or a null value makes the loop below throw, and the catch
                // reports it.
                JsonArray items = (JsonArray)node["Items"];
                foreach (JsonNode itemNode in items)
                {
                    string type = itemNode["Type"].GetValue<string>();
                    if (type == "Rectangle") existRectangle = true;
                    else if (type == "Ellipse") existElipse = true;
                }

                if (!existRectangle)
                {
                    JsonObject item = new()
                    {
                        ["Name"] = "Rectangle 10x10um",
                        ["Type"] = "Rectangle",
                        ["ExposureTime"] = 200,
                        ["Width"] = 10,
                        ["Height"] = 10,
                        ["StepSize"] = 1,
                        ["Rotation"] = 0
                    };
                    items.Add(item);
                }

                if (!existElipse)
                {
                    JsonObject item = new()
                    {
                        ["Name"] = "Ellipse 10x10um",
                        ["Type"] = "Ellipse",
                        ["ExposureTime"] = 200,
                        ["Width"] = 10,
                        ["Height"] = 10,
                        ["StepSize"] = 1,
                        ["Rotation"] = 0
                    };
                    items.Add(item);
                }

                // The whole node is serialized, so all other top-level keys pass through
                // unchanged.
                convertedJsonSettings = JsonSerializer.Serialize(node, Json.DefaultJsonOptions);
            }
            catch (Exception e)
            {
                logManager?.Error("Error converting region settings to version 3.1.0", e);
                return e.Message;
            }

            return null;
        }

        public Version GetVersion(string jsonSettings)
        {
            return new UserSettingsListConverterV2_2_0_0().GetVersion(jsonSettings);
        }
    }
}
