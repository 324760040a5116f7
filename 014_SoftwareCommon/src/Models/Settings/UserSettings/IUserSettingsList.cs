using System.Collections.Immutable;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// Read side of a user settings list. Covariant, so a list of any item type can be handed out as
/// a list of UserSettingsItem.
/// </summary>
public interface IUserSettingsList<out T> : IAdvancedModifiable, ILockable, ISettings where T : UserSettingsItem
{
    IImmutableList<string> Names { get; }

    /// <summary>
    /// Moves on when an item is renamed.
    /// </summary>
    int NamesModifiedVersion { get; }

    /// <summary>
    /// Moves on when items are added, removed or reordered.
    /// </summary>
    int StructureModifiedVersion { get; }

    T? GetItem(string? name);

    IReadOnlyList<T> GetItems();
}
