/*
 * Per-user camera settings holding the area-of-interest width and height, read and written through
 * the base class helpers, with a copy made under the object lock.
 */
using SoftwareCommon.Models.Settings.UserSettings;
using System.Diagnostics.CodeAnalysis;

namespace Camera.Models.Settings;

public class CameraUserSettings : UserSettingsItem
{
    /// <summary>
    /// Marks the required AOI properties as set, so new CameraUserSettings(name) compiles without
    /// an initializer; both sizes start at 1000.
    /// </summary>
    [SetsRequiredMembers]
    public CameraUserSettings(string name) : base(name)
    {
        AOIWidth = 1000;
        AOIHeight = 1000;
    }

    public required int AOIWidth
    {
        get => GetProperty(ref _aoiWidth);
        set => SetProperty(ref _aoiWidth, value);
    }

    public required int AOIHeight
    {
        get => GetProperty(ref _aoiHeight);
        set => SetProperty(ref _aoiHeight, value);
    }

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // The initializer overwrites the constructor's 1000 defaults, and ModifiedVersion is
            // copied so the clone keeps the source's version.
            return new CameraUserSettings(Name)
            {
                AOIWidth = AOIWidth,
                AOIHeight = AOIHeight,
                ModifiedVersion = ModifiedVersion
            };
        }
    }

    #region Private Fields

    private int _aoiWidth;
    private int _aoiHeight;

    #endregion Private Fields
}
