using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;

namespace IlluminationModule.Models.Settings;

/// <summary>
/// The user settings for illumination.
/// </summary>
public class IlluminationUserSettings : UserSettingsItem
{
    private int _branch;
    private double _translationX;
    private double _rotationX;
    private double _translationZ;
    private double _rotationZ;

    /// <summary>
    /// Initialize an instance of <see cref="IlluminationUserSettings"/> with specified name.
    /// </summary>
    [SetsRequiredMembers]
    public IlluminationUserSettings(string name) : base(name)
    {
        // Branch starts at 1 while every offset starts at zero. Assigning each required member
        // here is what lets [SetsRequiredMembers] excuse callers from an object initializer.
        Branch = 1;
        TranslationX = 0;
        RotationX = 0;
        TranslationZ = 0;
        RotationZ = 0;
    }

    /// <summary>
    /// The branch.
    /// </summary>
    public required int Branch
    {
        get => GetProperty(ref _branch);
        set => SetProperty(ref _branch, value);
    }

    /// <summary>
    /// X axis translation offset in mm.
    /// </summary>
    public required double TranslationX
    {
        get => GetProperty(ref _translationX);
        set => SetProperty(ref _translationX, value);
    }

    /// <summary>
    /// X axis rotation offset in degree.
    /// </summary>
    public required double RotationX
    {
        get => GetProperty(ref _rotationX);
        set => SetProperty(ref _rotationX, value);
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
    /// Z axis rotation offset in degree.
    /// </summary>
    public required double RotationZ
    {
        get => GetProperty(ref _rotationZ);
        set => SetProperty(ref _rotationZ, value);
    }

    /// <inheritdoc />
    public override object Clone()
    {
        // Every property is read under one lock, so the copy cannot mix values from before and
        // after a write made under the same lock.
        lock (ObjectLock)
        {
            // The initializer overwrites the constructor defaults, and ModifiedVersion is copied
            // so the clone reports the source's version.
            return new IlluminationUserSettings(Name)
            {
                Branch = Branch,
                TranslationX = TranslationX,
                RotationX = RotationX,
                TranslationZ = TranslationZ,
                RotationZ = RotationZ,
                ModifiedVersion = ModifiedVersion
            };
        }
    }
}
