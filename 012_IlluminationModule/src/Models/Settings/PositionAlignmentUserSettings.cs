using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Models.Settings;

/// <summary>
/// The user settings for position alignment.
/// </summary>
public class PositionAlignmentUserSettings : UserSettingsItem
{
    private double _translationZ;
    private bool _enable;

    /// <summary>
    /// Initialize an instance of <see cref="PositionAlignmentUserSettings"/> with specified name.
    /// </summary>
    [SetsRequiredMembers]
    public PositionAlignmentUserSettings(string name) : base(name)
    {
        // Alignment starts disabled with a zero offset. Both required members are set here so
        // [SetsRequiredMembers] holds.
        TranslationZ = 0;
        Enable = false;
    }

    /// <summary>
    /// Z axis translation offset in mm.
    /// </summary>
    public required double TranslationZ
    {
        get => GetProperty(ref _translationZ);
        set => SetProperty(ref _translationZ, value);
    }

    /// <summary>
    /// Whether to enable the position alignment.
    /// </summary>
    public required bool Enable
    {
        get => GetProperty(ref _enable);
        set => SetProperty(ref _enable, value);
    }

    /// <inheritdoc />
    public override object Clone()
    {
        // Read under the lock so Enable and TranslationZ come from the same state, and
        // ModifiedVersion is carried over with them.
        lock (ObjectLock)
        {
            return new PositionAlignmentUserSettings(Name)
            {
                TranslationZ = TranslationZ,
                Enable = Enable,
                ModifiedVersion = ModifiedVersion
            };
        }
    }
}
