/*
 * Keeps intensity values keyed by string, starting from an empty dictionary so the required
 * property is never null after construction, with Clone copying it under ObjectLock.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;

namespace AcquisitionController.Models.Settings;

public class IlluminationUserSettings : UserSettingsItem
{
    private IImmutableDictionary<string, double> _illuminIntensities;

    [SetsRequiredMembers]
    public IlluminationUserSettings(string name) : base(name)
    {        
        IlluminIntensities = ImmutableDictionary<string, double>.Empty;
    }

    public required IImmutableDictionary<string, double> IlluminIntensities
    {
        get => GetProperty(ref _illuminIntensities);
        set => SetProperty(ref _illuminIntensities, value);
    }

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // The clone shares the same dictionary instance rather than copying entries. Because
            // it is an immutable dictionary, changing intensities means assigning a new one, which
            // leaves the other instance untouched.
            return new IlluminationUserSettings(Name)
            {
                IlluminIntensities = IlluminIntensities,

                ModifiedVersion = ModifiedVersion
            };
        }
    }
}
