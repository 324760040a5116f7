/*
 * Stores two optional setting strings for the camera device. Every read and write goes through the
 * base class's GetProperty and SetProperty helpers, and Clone makes independent copies under the
 * base lock.
 */
using SoftwareCommon.Models.Settings.UserSettings;

namespace Camera.Services.Devices.Models;

public class CameraDeviceUserSettings : BaseUserSettings
{
    private string? _cameraSettings;
    private string? _storageSettings;

    public required string? CameraSettings
    {
        get => GetProperty(ref _cameraSettings);
        set => SetProperty(ref _cameraSettings, value);
    }

    public required string? StorageSettings
    {
        get => GetProperty(ref _storageSettings);
        set => SetProperty(ref _storageSettings, value);
    }

    /// <summary>
    /// Reads all three values inside ObjectLock so the copy reflects one consistent state, and
    /// copies ModifiedVersion along with the strings.
    /// </summary>
    public override object Clone()
    {
        lock (ObjectLock)
        {
            return new CameraDeviceUserSettings()
            {
                CameraSettings = CameraSettings,
                StorageSettings = StorageSettings,
                ModifiedVersion = ModifiedVersion,
            };
        }
    }
}
