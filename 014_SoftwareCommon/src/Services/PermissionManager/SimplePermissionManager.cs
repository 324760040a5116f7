/*
 * Keeps permissions in a dictionary locked on itself, with a counter bumped after every set.
 */
namespace SoftwareCommon.Services.PermissionManager;

/// <summary>
/// Permissions held in memory, all denied until set.
/// </summary>
public class SimplePermissionManager : IPermissionManager
{
    private readonly Dictionary<string, bool> _permissions = [];
    private int _modifiedVersion;

    public SimplePermissionManager(bool isService)
    {
        IsService = isService;
    }

    public bool IsService { get; }

    public int ModifiedVersion => Volatile.Read(ref _modifiedVersion);

    public bool HasPermission(string permission)
    {
        lock (_permissions)
        {
            // An unknown permission gives false, the default bool.
            return _permissions.GetValueOrDefault(permission);
        }
    }

    public void SetPermission(string permission, bool value)
    {
        lock (_permissions)
        {
            _permissions[permission] = value;
        }

        // The counter moves outside the lock, even when the value is unchanged, so every
        // SetPermission call shows.
        Interlocked.Increment(ref _modifiedVersion);
    }
}
