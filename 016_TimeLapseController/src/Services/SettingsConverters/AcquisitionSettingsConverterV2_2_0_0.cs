using System.Text.Json;
using System.Text.Json.Nodes;

using MicroscopeCommon.Services.SettingsConverter;

using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace TimeLapseController.Services.SettingsConverters;

/// <summary>
/// Converts the acquisition settings (a JSON object) into the time-lapse controller's acquisition
/// settings of version 2.2.0.0. The content is kept as it is; the file gets "Version", which the
/// later converters read.
/// </summary>
public class AcquisitionSettingsConverterV2_2_0_0 : IUserSettingsConverter
{
    private const string VersionProperty = "Version";

    public virtual Version TargetVersion => new(2, 2, 0, 0);

    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager)
    {
        convertedJsonSettings = null;
        try
        {
            // Anything but a JSON object throws and is reported as a conversion failure.
            JsonObject jsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings)!;
            jsonObject[VersionProperty] = TargetVersion.ToString();
            convertedJsonSettings = JsonSerializer.Serialize(jsonObject, Json.DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            logManager?.Error($"Error converting acquisition settings to version {TargetVersion}", ex);
            return ex.Message;
        }

        return null;
    }

    public Version? GetVersion(string jsonSettings)
    {
        return new UserSettingsListConverterV2_2_0_0().GetVersion(jsonSettings);
    }
}
