using System.Collections.Immutable;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// A named entry of a user settings list. The list sets Parent and owns the item, so an edit
/// moves the list's version on and a rename also its NamesModifiedVersion.
/// </summary>
public abstract class UserSettingsItem : ModifiableObject
{
    private const int MaxNameLength = 50;

    private string _name;

    protected UserSettingsItem(string name)
    {
        _name = name;
    }

    public string Name
    {
        get => GetProperty(ref _name);
        set
        {
            if (SetProperty(ref _name, value)) (Parent as IRenameListener)?.OnItemRenamed();
        }
    }

    [JsonIgnore]
    public IUserSettingsList<UserSettingsItem>? Parent { get; internal set; }

    public abstract override object Clone();

    /// <summary>
    /// Null when newName may replace oldName among names: not empty, not too long and not the
    /// name of another item. Keeping oldName is always allowed.
    /// </summary>
    public static string? ValidateName(IImmutableList<string> names, string? oldName, string? newName)
    {
        if (string.IsNullOrWhiteSpace(newName)) return "Name cannot be empty.";
        if (newName.Length > MaxNameLength) return $"Name cannot be longer than {MaxNameLength} characters.";
        if (newName != oldName && names.Contains(newName)) return $"Name '{newName}' already exists.";

        return null;
    }
}

/// <summary>
/// Told by an item of its list when the item is renamed.
/// </summary>
internal interface IRenameListener
{
    void OnItemRenamed();
}
