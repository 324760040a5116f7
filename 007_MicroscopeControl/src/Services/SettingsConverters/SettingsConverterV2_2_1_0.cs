using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MicroscopeControl.Services.SettingsConverters
{    
    /// <summary>
    /// A class whose methods convert the settings of <see cref="MicroscopeController"/> from version 2.2.1.0
    /// to version 2.2.2.0.
    /// </summary>
    public class SettingsConverterV2_2_1_0 : ISettingsConverter
    {
        /// <summary>
        /// The suffix of the device user settings files.
        /// </summary>
        private const string DeviceUserSettingsSuffix = "_DeviceSettings.json";

        /// <summary>
        /// The name of the user settings directory relative to the settings directory.
        /// </summary>
        private const string UserDirectory = "User";

        /// <summary>
        /// The name of the min tile overlap property in the stage user settings file.
        /// </summary>
        private const string MinTileOverlapProperty = "MinTileOverlap";

        /// <summary>
        /// The name of the stage device.
        /// </summary>
        private const string StageName = "STAGE";

        /// <summary>
        /// The default value of the min tile overlap property in the stage user settings file.
        /// </summary>
        private const double DefaultMinTileOverlap = 10;

        /// <summary>
        /// Gets the settings version that this class expects in the source settings.
        /// </summary>
        public Version TargetVersion => new Version(2, 2, 1, 0);

        /// <summary>
        /// Converts the settings in the specified settings directory from the target (lower) version to the next higher
        /// version and updates the application version in all files.
        /// </summary>
        /// <param name="settingsDirectory">The settings directory.</param>
        /// <param name="logManager">A log manager instance; can be null.</param>
        /// <returns>Null if successful and an error message otherwise.</returns>
        public string? Convert(string settingsDirectory, ILogManager? logManager)
        {
            try
            {
                if(logManager != null) logManager.Debug("Converting user settings");
                string userSettingsDirectory = Path.Combine(settingsDirectory, UserDirectory);
                // Each user directory gets a new stage user settings file; an existing file with
                // the same name is overwritten.
                foreach (string dir in Directory.GetDirectories(userSettingsDirectory))
                {
                    if (logManager != null) logManager.Debug($"Converting directory {Path.GetFileName(dir)}");

                    // New stage user settings file.
                    Dictionary<string, object?> settings = new Dictionary<string, object?>();
                    // Sets the minimum tile overlap to the default of 10.
                    settings[MinTileOverlapProperty] = DefaultMinTileOverlap;
                    Json.SaveToJsonFile(Path.Combine(dir, $"{StageName}{DeviceUserSettingsSuffix}"), settings);
                }

                // Update app version.
                SettingsConverterV2_2_0_0.UpdateVersion(settingsDirectory, TargetVersion);
            }
            catch (Exception e)
            {
                if (logManager != null) logManager.Error("Error converting settings to version 2.2.1.0", e);
                return e.Message;
            }

            return null;
        }
        
        /// <summary>
        /// Gets the settings version that this class converts the settings to.
        /// </summary>
        /// <param name="settingsDirectory">The directory to obtain the version from.</param>
        /// <returns>The version that this class converts the settings to.</returns>
        public Version? GetVersion(string settingsDirectory) => SettingsConverterV2_2_0_0.GetApplicationVersion(settingsDirectory);
    }
}
