using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AcquisitionController.Services.SettingsConverters
{
	/// <summary>
	/// Converts exposure user settings equal or lower to version 3.0.0 and greater than version 2.2.0 into version 3.0.0.
	/// This class also serves to detect the version in previous versions of the settings file.
	/// </summary>
	public class ExposureSettingsConverterV3_0_0 : IUserSettingsConverter
	{
		/// <summary>
		/// Gets target version of the user settings after conversion.
		/// </summary>
		public Version TargetVersion => new Version(3, 0, 0);

		/// <summary>
		/// Converts <paramref name="jsonSettings"/> containing user settings in a previous version file into
		/// a file of target version (specified by <see cref="TargetVersion"/>. The result is returned in <paramref name="convertedJsonSettings"/> if not null.
		/// Settings parameter is not nullable. Empty string and string "null" will generate an exception.
		/// </summary>
		/// <param name="jsonSettings">Settings to convert.</param>
		/// <param name="convertedJsonSettings">Converted settings or null if the file is not recognized by this converter.</param>
		/// <param name="logManager">Log manager to use in case of error.</param>
		/// <returns>Error message if the settings passed are not a valid format.</returns>
		public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager)
		{
			convertedJsonSettings = null;

			try
			{
				var rootNode = Json.LoadFromJsonString<JsonObject>(jsonSettings);

				// Throws if "Items" is missing or not an array; the catch turns that into the
				// returned error message.
				var itemNodes = (JsonArray)rootNode["Items"]!;

				foreach (var itemNode in itemNodes)
				{
					// Only items lacking the property get false, so existing values, including
					// explicit true, are kept and running the conversion twice changes nothing.
					if (itemNode!["IsRangeFullFOV"] == null)
					{
						itemNode!["IsRangeFullFOV"] = false;
					}
				}

				convertedJsonSettings = JsonSerializer.Serialize(rootNode, Json.DefaultJsonOptions);
			}
			catch (Exception error)
			{
				// Any failure leaves convertedJsonSettings null and returns the message instead of
				// throwing.
				logManager?.Error("Error converting exposure settings to version 3.0.0", error);
				return error.Message;
			}

			return null;
		}

		/// <summary>
		/// Gets version of the user settings in the given <paramref name="jsonSettings"/>.
		/// Throws exception if the JSON settings are invalid.
		/// </summary>
		/// <param name="jsonSettings">Json settings to get the version from.</param>
		/// <returns>Version of the user settings or null if the settings can not be converted by this converter.</returns>
		public Version? GetVersion(string jsonSettings)
		{
			var converter = new UserSettingsListConverterV2_2_0_0();
			// Version detection is delegated to the list converter, so both converters read the
			// version the same way.
			return converter.GetVersion(jsonSettings);
		}
	}
}
