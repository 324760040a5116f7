namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// Owner of pending user settings (which edits go to) and active ones (which its work reads).
/// A freeze makes active a snapshot of pending, so edits during a job stay pending until the
/// unfreeze makes active the pending settings again.
/// </summary>
public interface IUserSettingsOwner
{
    /// <summary>
    /// True when pending has been edited since the freeze.
    /// </summary>
    bool HasPendingChanges { get; }

    /// <summary>
    /// Writes the active settings into directory; null on success.
    /// </summary>
    string? SaveUserSettings(string directory);

    void FreezeUserSettings();

    void UnfreezeUserSettings();
}
