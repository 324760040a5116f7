using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MicroscopeCommon.Services.SettingsConverter
{
    public class UserSettingsListConverterV2_2_0_0 : IUserSettingsConverter
    {
        private const string ItemsProperty = "Items";
        private const string VersionProperty = "Version";

        public Version TargetVersion => new(2, 2, 0, 0);

        public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager)
        {
            convertedJsonSettings = null;

            try
            {
                List<Dictionary<string, object>> items = Json.LoadFromJsonString<List<Dictionary<string, object>>>(jsonSettings);
                Dictionary<string, object> wrapper = [];
                wrapper[ItemsProperty] = items;
                wrapper[VersionProperty] = TargetVersion.ToString();
                convertedJsonSettings = JsonSerializer.Serialize(wrapper, Json.DefaultJsonOptions);
            }
            catch (Exception ex)
            {
                logManager?.Error("Error converting user settings list to version 2.2.0.0", ex);
                return ex.Message;
            }

            return null;
        }

        public Version? GetVersion(string jsonSettings)
        {
            try
            {
                Dictionary<string, object> wrapper = Json.LoadFromJsonString<Dictionary<string, object>>(jsonSettings);

                // A missing Version, a non-string value, or text that Version cannot parse all
                // yield null, the last through the catch.
                if (wrapper.TryGetValue(VersionProperty, out object? versionObj) && versionObj is JsonElement jsonElement)
                {
                    if (jsonElement.ValueKind == JsonValueKind.String)
                    {
                        return new Version(jsonElement.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            return null;
        }
    }
}
