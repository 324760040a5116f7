using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// A device's single user settings object, saved as a plain JSON object of its properties.
/// </summary>
public abstract class BaseUserSettings : ModifiableObject, IUserSettings
{
    public abstract override object Clone();
}
