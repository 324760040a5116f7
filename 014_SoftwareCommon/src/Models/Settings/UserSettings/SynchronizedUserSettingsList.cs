using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// Holds one item per item of SourceList, named alike: items are added for new source items,
/// renamed with them and dropped when they leave. This happens whenever the list is read. Without
/// a SourceList it is a plain list.
/// </summary>
public class SynchronizedUserSettingsList<T> : UserSettingsList<T> where T : UserSettingsItem
{
    private IUserSettingsList<UserSettingsItem>? _sourceList;
    private Dictionary<UserSettingsItem, T> _itemsBySource = new(ReferenceEqualityComparer.Instance);
    private int _sourceNamesVersion = -1;
    private int _sourceStructureVersion = -1;
    private bool _synchronizing;

    public SynchronizedUserSettingsList(string namePrefix) : base(namePrefix)
    {
    }

    [JsonIgnore]
    public IUserSettingsList<UserSettingsItem>? SourceList
    {
        get => GetProperty(ref _sourceList);
        set
        {
            lock (ObjectLock)
            {
                _sourceList = value;
                _itemsBySource.Clear();
                _sourceNamesVersion = -1;
                _sourceStructureVersion = -1;
            }
        }
    }

    protected override void Synchronize()
    {
        var source = _sourceList;
        if (source == null || _synchronizing) return;
        // Versions are read before the items, so a change made meanwhile is caught next time.
        int namesVersion = source.NamesModifiedVersion, structureVersion = source.StructureModifiedVersion;
        if (namesVersion == _sourceNamesVersion && structureVersion == _sourceStructureVersion) return;

        _synchronizing = true;
        try
        {
            // A source item seen before keeps its item, which follows its name. Otherwise an item
            // of the same name is taken (as loaded from the file), or a new one is added.
            var itemsBySource = new Dictionary<UserSettingsItem, T>(ReferenceEqualityComparer.Instance);
            foreach (var sourceItem in source.GetItems())
            {
                var name = sourceItem.Name;
                if (_itemsBySource.TryGetValue(sourceItem, out var item))
                {
                    item.Name = name;
                }
                else
                {
                    item = GetItems().FirstOrDefault(i => i.Name == name && !itemsBySource.ContainsValue(i)) ?? AddNewItem(name);
                }
                itemsBySource[sourceItem] = item;
            }

            foreach (var item in GetItems())
            {
                if (!itemsBySource.ContainsValue(item)) Remove(item);
            }

            _itemsBySource = itemsBySource;
            _sourceNamesVersion = namesVersion;
            _sourceStructureVersion = structureVersion;
        }
        finally
        {
            _synchronizing = false;
        }
    }
}
