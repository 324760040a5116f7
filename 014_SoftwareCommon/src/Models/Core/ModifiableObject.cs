using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Core;

/// <summary>
/// Base of components, devices and user settings. Properties go through GetProperty and
/// SetProperty under ObjectLock. A change moves ModifiedVersion on, then the owner's, so an edit
/// of an item also shows on its list and on the device or component that owns the list.
/// </summary>
public abstract class ModifiableObject : IAdvancedModifiable, ILockable
{
    private int _modifiedVersion;

    [JsonIgnore]
    public object ObjectLock { get; } = new();

    /// <summary>
    /// Not carried over by Clone: whoever keeps a clone sets its owner.
    /// </summary>
    [JsonIgnore]
    public ILockable? Owner { get; private set; }

    /// <summary>
    /// Clone assigns it after the other properties, so a clone ends with its source's version
    /// whatever its setters did to it.
    /// </summary>
    [JsonIgnore]
    public int ModifiedVersion
    {
        get => Volatile.Read(ref _modifiedVersion);
        protected set => Volatile.Write(ref _modifiedVersion, value);
    }

    public void SetOwner(ModifiableObject? owner)
    {
        Owner = owner;
    }

    /// <summary>
    /// No single property is frozen: a freeze swaps whole settings objects (IUserSettingsOwner),
    /// so every property stays editable.
    /// </summary>
    public bool IsPropertyFrozen(string propertyName) => false;

    public virtual object Clone() => throw new NotSupportedException($"{GetType().Name} cannot be cloned.");

    protected T GetProperty<T>(ref T field)
    {
        lock (ObjectLock)
        {
            return field;
        }
    }

    /// <summary>
    /// Returns false and changes no version when the value is the same.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        lock (ObjectLock)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
        }

        OnModified();
        return true;
    }

    /// <summary>
    /// Moves this version on, then the owner's. No lock is taken, so a child never waits for its
    /// owner's lock while holding its own.
    /// </summary>
    protected void OnModified()
    {
        Interlocked.Increment(ref _modifiedVersion);
        (Owner as ModifiableObject)?.OnModified();
    }
}
