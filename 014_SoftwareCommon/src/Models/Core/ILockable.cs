namespace SoftwareCommon.Models.Core;

/// <summary>
/// An object read and written under its ObjectLock, optionally part of an owner.
/// </summary>
public interface ILockable
{
    object ObjectLock { get; }

    ILockable? Owner { get; }
}
