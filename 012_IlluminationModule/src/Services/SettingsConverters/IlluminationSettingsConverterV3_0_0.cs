using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IlluminationModule.Services.SettingsConverters
{
    public class IlluminationSettingsConverterV3_0_0 : IUserSettingsConverter
    {
        private const string ItemsProperty = "Items";
        private const string TranslationYProperty = "TranslationY";

        public Version TargetVersion 
        { 
            get => new Version(3,0,0); 
        }

        public string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager logManager = null)
        {
            convertedJsonSettings = null;       
            try
            {
                JsonObject userSettingsListJsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings);

                // Remove translation along Y
                JsonArray itemsJsonArray = userSettingsListJsonObject[ItemsProperty].AsArray();
                // Items without TranslationY stay unchanged, since Remove just returns false; a
                // missing Items property or a non-object element throws and ends in the catch.
                foreach (JsonNode jsonNode in itemsJsonArray) 
                {
                    jsonNode.AsObject().Remove(TranslationYProperty);
                }

                convertedJsonSettings = JsonSerializer.Serialize(userSettingsListJsonObject, Json.DefaultJsonOptions);
            }
            catch (Exception ex)
            {
                if (logManager is not null)
                {
                    logManager.Error("Error converting illumination settings to version 3.0.0", ex);
                }

                return ex.Message;
            }

            return null;
        }

        public Version GetVersion(string jsonSettings)
        {
            UserSettingsListConverterV2_2_0_0 userSettingsListConverterV2_2_0_0 = new UserSettingsListConverterV2_2_0_0();

            return userSettingsListConverterV2_2_0_0.GetVersion(jsonSettings);
        }
    }
}
