/*
 * Holds the device-level user setting naming the filter that the device moves to on connect, read
 * and written through the base property helpers.
 */
using System.Collections.Immutable;
using SoftwareCommon.Models.Settings.UserSettings;

namespace FilterWheel.Services.Devices.Models
{
    internal class FilterWheelDeviceUserSettings : BaseUserSettings
    {
        private string? _filterSettings;

        public required string? FilterSettings
        {
            get => GetProperty(ref _filterSettings);
            set => SetProperty(ref _filterSettings, value);
        }

        public override object Clone()
        {
            lock (ObjectLock)
            {
                // Keeping ModifiedVersion lets HasPendingChanges see a fresh snapshot as
                // unchanged.
                return new FilterWheelDeviceUserSettings()
                {
                    FilterSettings = FilterSettings,
                    ModifiedVersion = ModifiedVersion
                };
            }
        }
    }
}
