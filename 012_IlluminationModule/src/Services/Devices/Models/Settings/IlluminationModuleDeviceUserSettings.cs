using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Services.Devices.Models.Settings;

/// <summary>
/// Represents the illumination module user settings for a user.
/// </summary>
public class IlluminationModuleDeviceUserSettings : BaseUserSettings
{
    #region Properties

    private string _illuminationSettings;

    /// <summary>
    /// Gets and sets the illumination settings.
    /// </summary>
    public required string IlluminationSettings
    {
        get => GetProperty(ref _illuminationSettings);
        set => SetProperty(ref _illuminationSettings, value);
    }

    #endregion Properties

    #region Methods

    /// <inheritdoc/>
    public override object Clone()
    {
        // Holds the settings lock so the copied illumination settings and modified version come
        // from the same state, not from either side of a concurrent write.
        lock (ObjectLock)
        {
            return new IlluminationModuleDeviceUserSettings
            {
                IlluminationSettings = IlluminationSettings,
                ModifiedVersion = ModifiedVersion
            };
        }
    }

    #endregion Methods
}
