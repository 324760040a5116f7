/*
 * Named user settings item that stores a map from string keys to ObjectiveOffsets. Reads and
 * writes go through the base class's GetProperty and SetProperty helpers.
 */
using System.Collections.Immutable;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;
using System.ComponentModel;
using IlluminationModule.Models;

namespace IlluminationModule.Models.Settings;

public class IlluminationObjectiveUserSettings : UserSettingsItem
{
    [SetsRequiredMembers]
    public IlluminationObjectiveUserSettings(string name) : base(name)
    {
	}

    [DefaultValue(null)]
    public IImmutableDictionary<string, ObjectiveOffsets> ObjectiveOffsets
    {
        get => GetProperty(ref _objectiveOffsets);
        set => SetProperty(ref _objectiveOffsets, value);
    }
    private IImmutableDictionary<string, ObjectiveOffsets> _objectiveOffsets;

    public override object Clone()
    {
        // Both ObjectiveOffsets and ModifiedVersion are read while ObjectLock is held. The copy
        // therefore takes them as a matching pair.
        lock (ObjectLock)
        {
            return new IlluminationObjectiveUserSettings(Name)
            {
                ObjectiveOffsets = ObjectiveOffsets,
                ModifiedVersion = ModifiedVersion
            };
        }
    }
}
