using System.Collections.Immutable;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// Named user settings items, owned by a device or component. Saved as {"Items": [...],
/// "Version": application version}; loaded in place by FileSettingsManager.LoadUserSettingsList.
/// </summary>
public class UserSettingsList<T> : ModifiableObject, IUserSettingsList<T>, IRenameListener where T : UserSettingsItem
{
    private readonly string _namePrefix;
    private readonly Action<T>? _initializeNewItem;
    private readonly List<T> _items = [];
    private int _namesModifiedVersion;
    private int _structureModifiedVersion;

    /// <summary>
    /// namePrefix starts the names AddNewItem makes up ("Filter" gives "Filter 1", "Filter 2",
    /// ...); initializeNewItem runs on every item AddNewItem creates.
    /// </summary>
    public UserSettingsList(string namePrefix, Action<T>? initializeNewItem = null)
    {
        _namePrefix = namePrefix;
        _initializeNewItem = initializeNewItem;
    }

    public IImmutableList<string> Names
    {
        get
        {
            lock (ObjectLock)
            {
                Synchronize();
                return _items.Select(i => i.Name).ToImmutableList();
            }
        }
    }

    [JsonIgnore]
    public int NamesModifiedVersion => Volatile.Read(ref _namesModifiedVersion);

    [JsonIgnore]
    public int StructureModifiedVersion => Volatile.Read(ref _structureModifiedVersion);

    public T? GetItem(string? name)
    {
        lock (ObjectLock)
        {
            Synchronize();
            return _items.FirstOrDefault(i => i.Name == name);
        }
    }

    /// <summary>
    /// A snapshot: later adds and removes do not show in it.
    /// </summary>
    public IReadOnlyList<T> GetItems()
    {
        lock (ObjectLock)
        {
            Synchronize();
            return _items.ToArray();
        }
    }

    /// <summary>
    /// Creates an item through its (string name) constructor, named name or, when name is null,
    /// the first free "prefix N".
    /// </summary>
    public T AddNewItem(string? name)
    {
        lock (ObjectLock)
        {
            if (name == null)
            {
                var n = 1;
                while (_items.Any(i => i.Name == $"{_namePrefix} {n}")) n++;
                name = $"{_namePrefix} {n}";
            }

            var item = (T)Activator.CreateInstance(typeof(T), name)!;
            _initializeNewItem?.Invoke(item);
            Add(item);
            return item;
        }
    }

    private void Add(T item)
    {
        lock (ObjectLock)
        {
            _items.Add(item);
            item.Parent = this;
            item.SetOwner(this);
        }

        OnStructureModified();
    }

    public bool RemoveItem(string name)
    {
        lock (ObjectLock)
        {
            var item = _items.FirstOrDefault(i => i.Name == name);
            return item != null && Remove(item);
        }
    }

    protected bool Remove(T item)
    {
        lock (ObjectLock)
        {
            if (!_items.Remove(item)) return false;
            item.Parent = null;
            item.SetOwner(null);
        }

        OnStructureModified();
        return true;
    }

    public void Sort(IComparer<T> comparer)
    {
        lock (ObjectLock)
        {
            _items.Sort(comparer);
        }

        OnStructureModified();
    }

    /// <summary>
    /// A deep copy with the same versions, so it compares as unmodified. The owner is not copied.
    /// </summary>
    public override object Clone()
    {
        lock (ObjectLock)
        {
            Synchronize();
            var clone = new UserSettingsList<T>(_namePrefix, _initializeNewItem);
            foreach (var item in _items) clone.Add((T)item.Clone());
            clone._namesModifiedVersion = _namesModifiedVersion;
            clone._structureModifiedVersion = _structureModifiedVersion;
            clone.ModifiedVersion = ModifiedVersion;
            return clone;
        }
    }

    /// <summary>
    /// Replaces all items, as loading from a file does.
    /// </summary>
    internal void SetItems(IEnumerable<T> items)
    {
        lock (ObjectLock)
        {
            foreach (var item in _items.ToArray()) Remove(item);
            foreach (var item in items) Add(item);
        }
    }

    /// <summary>
    /// Runs under ObjectLock before the items are read.
    /// </summary>
    protected virtual void Synchronize()
    {
    }

    void IRenameListener.OnItemRenamed()
    {
        Interlocked.Increment(ref _namesModifiedVersion);
    }

    private void OnStructureModified()
    {
        Interlocked.Increment(ref _structureModifiedVersion);
        OnModified();
    }
}
