/*
 * Drives a filter wheel through one of three driver types, moving either to a named filter looked
 * up in a user settings list or straight to a slot number. Initialize must run first: it loads and
 * validates the component settings and both user settings sets, and the SetMode, SetLabel and
 * SetLinkedDevice getters assume that load succeeded. User settings come in pending and active
 * copies: edits go to pending, FreezeUserSettings snapshots them into active, UnfreezeUserSettings
 * points active back at pending, and moves, saves and descriptions read active. CurrentPosition
 * and CurrentFilter hold the last known slot and filter and are cleared on disconnect or failure.
 */
using System;
using System.Collections.Immutable;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using FilterWheel.Models;
using FilterWheel.Services.Devices.Models;
using FilterWheel.Services.Devices.Models.Commands;
using FilterWheel.Services.Drivers;
using MicroscopeCommon.Models.Commands;
using System.Diagnostics.CodeAnalysis;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Models.Core;

namespace FilterWheel.Services.Devices
{
    public class FilterWheelDevice : BaseDevice<IFilterWheelDriver>, ISettableDevice
    {
        private const string DeviceUserSettingsName = "DeviceSettings";
        private const string FilterSettingsName = "FilterSettings";

        /// <summary>
        /// Null until Initialize loads it; the Set* getters read it with !.
        /// </summary>
        private FilterWheelComponentSettings? _deviceSettings = null;

        /// <summary>
        /// Both device user settings fields are assigned only in Initialize and stay null until
        /// then despite their non-nullable type.
        /// </summary>
        [AllowNull]
        private FilterWheelDeviceUserSettings _activeDeviceUserSettings;
        [AllowNull]
        private FilterWheelDeviceUserSettings _pendingDeviceUserSettings;

        [AllowNull] 
        private UserSettingsList<FilterUserSettings> _activeFilterUserSettings;
        /// <summary>
        /// Created once and never replaced; FilterSettings and Settings expose this pending list.
        /// </summary>
        private readonly UserSettingsList<FilterUserSettings> _pendingFilterUserSettings;

        private string? _currentFilter = null;
        private int? _currentPosition = null;

        public FilterWheelDevice() : base()
        {
            _pendingFilterUserSettings = new UserSettingsList<FilterUserSettings>("Filter");
            _pendingFilterUserSettings.SetOwner(this);
            // Until FreezeUserSettings runs, active and pending are one object, so
            // HasPendingChanges reports false and moves see edits immediately.
            _activeFilterUserSettings = _pendingFilterUserSettings;
        }

        protected override IImmutableList<Type> DriversType
        {
            get => [typeof(MAC6000FilterWheelDriver), typeof(SerialFilterWheelDriver), typeof(SoftwareFilterWheelDriver)];
        }

        public UserSettingsList<FilterUserSettings> FilterSettings
        {
            get => _pendingFilterUserSettings;
        }

        public IUserSettingsList<UserSettingsItem> Settings
        {
            get => FilterSettings;
        }

        public SetMode SetMode
        {
            get => _deviceSettings!.SetMode;
        }

        public string? SetLabel
        {
            get => _deviceSettings!.SetLabel;
        }

        public string? SetLinkedDevice
        {
            get => _deviceSettings!.SetLinkedDevice;
        }

        public override IImmutableList<Type> CommandsType
        {
            // AddRange returns a new immutable list, so each read builds the base commands plus
            // MoveCommand and MoveToCommand.
            get => base.CommandsType.AddRange([
                typeof(MoveCommand),
                typeof(MoveToCommand)
            ]);
        }

        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    // Clone copies ModifiedVersion, so right after FreezeUserSettings both checks
                    // pass; once a pending version moves on, this is true until the next freeze.
                    if (_pendingDeviceUserSettings.ModifiedVersion != _activeDeviceUserSettings.ModifiedVersion) return true;
                    if (_pendingFilterUserSettings!.ModifiedVersion != _activeFilterUserSettings.ModifiedVersion) return true;

                    return false;
                }
            }
        }

        [AllowNull]
        public string? CurrentFilter
        {
            get => GetProperty(ref _currentFilter);
            private set => SetProperty(ref _currentFilter, value);
        }

        public int? CurrentPosition
        {
            get => GetProperty(ref _currentPosition);
            private set => SetProperty(ref _currentPosition, value);
        }

        public override string? Initialize(string name, MicroscopeAppServices services)
        {
            var error = base.Initialize(name, services);
            if (error != null) return error;

            // Each load step stops at the first error and names which group was invalid; fields
            // for later steps stay unset.
            error = services.SettingsManager.LoadComponentSettings(name, out _deviceSettings);
            if (error != null)
                return $"Settings are not valid. {error}";

            error = _deviceSettings!.ValidateSettings();
            if (error != null)
                return $"Settings are not valid. {error}";

            error = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName, out _pendingDeviceUserSettings);
            if (error != null)
                return $"User settings are not valid. {error}";

            // Active starts as the same object as pending, like the filter list set up in the
            // constructor.
            _pendingDeviceUserSettings.SetOwner(this);
            _activeDeviceUserSettings = _pendingDeviceUserSettings;

            // Fills the existing pending list rather than replacing it, as the field is readonly.
            error = services.SettingsManager.LoadUserSettingsList(name, FilterSettingsName, _pendingFilterUserSettings);
            if (error != null)
                return $"Filter settings are not valid. {error}";

            return null;
        }

        public override string? SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                // Saves the active copies, i.e. the frozen snapshot if frozen, otherwise the live
                // pending objects; the lock keeps a freeze from swapping them mid-save.
                var saveError = Services!.SettingsManager.SaveSettings(directory, Name, DeviceUserSettingsName, _activeDeviceUserSettings);
                if (saveError != null) return saveError;
                saveError = Services!.SettingsManager.SaveSettings(directory, Name, FilterSettingsName, _activeFilterUserSettings);
                if (saveError != null) return saveError;
            }
            return null;
        }

        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                // Cloning detaches active from pending, so later edits do not reach moves or saves
                // until the next freeze or unfreeze.
                _activeDeviceUserSettings = (FilterWheelDeviceUserSettings)_pendingDeviceUserSettings.Clone();
                _activeDeviceUserSettings.SetOwner(this);

                _activeFilterUserSettings = (UserSettingsList<FilterUserSettings>)_pendingFilterUserSettings.Clone();
                _activeFilterUserSettings.SetOwner(this);
            }
        }

        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = _pendingDeviceUserSettings;
                _activeFilterUserSettings = _pendingFilterUserSettings;
            }
        }

        public string? GetSettingsDescription(string settings, [MaybeNull] out string description)
        {
            // description stays empty on error; the name is looked up in the active list, and a
            // filter at slot 3 gives "pos: 3".
            description = "";

            var filterSettings = _activeFilterUserSettings.GetItem(settings);
            if (filterSettings == null) return $"Filter settings '{settings}' does not exit.";

            description = $"pos: {filterSettings.Position}";

            return null;
        }

        protected override string? ConnectTask()
        {
            var error = base.ConnectTask();
            if (error != null) return error;

            string filterName;
            lock (ObjectLock)
            {
                // The stored filter name is read under the lock, then the move runs outside it so
                // the driver call does not hold ObjectLock.
                filterName = _activeDeviceUserSettings.FilterSettings!;
            }

            return MoveTask(filterName);
        }

        protected override string? DisconnectTask()
        {
            CurrentPosition = null;
            CurrentFilter = null;

            return base.DisconnectTask();
        }

        public DeviceTaskResult Set(string settings, string? position = null)
        {
            // Set treats settings as a filter name and moves without force.
            return Move(settings);            
        }

        public DeviceTaskResult Move(string filter, bool force = false)
        {
            // Move and BeginMove run the same MoveTask, both under the task name "Move".
            return InvokeTask(() => MoveTask(filter, force), nameof(Move));            
        }

        public DeviceTaskResult BeginMove(string filter, bool force = false)
        {
            return BeginInvokeTask(() => MoveTask(filter, force), nameof(Move));
        }

        private string? MoveTask(string filter, bool force = false)
        {
            FilterUserSettings? filterSettings;
            lock (ObjectLock)
            {
                filterSettings = _activeFilterUserSettings.GetItem(filter);
            }
            // Unknown names fail before the driver is touched, leaving position and filter as they
            // were.
            if (filterSettings == null) return $"Filter settings '{filter}' does not exit.";

            // With force false and the wheel already at the filter's slot (e.g. filter at slot 2,
            // wheel at 2), no driver call is made, yet CurrentFilter is still set to this name.
            var error = MoveToTask(filterSettings.Position, force);
            if (error != null)
            {
                CurrentFilter = null;
                return error;
            }

            CurrentFilter = filter;
            return null;
        }


        public DeviceTaskResult MoveTo(int position, bool force = false)
        {
            return InvokeTask(() => MoveToTask(position, force), nameof(MoveTo));
        }

        private string? MoveToTask(int position, bool force)
        {
            // Skips the driver when already at the slot unless force is set; while CurrentPosition
            // is null, as after connect or a driver error, the driver is always called.
            if (CurrentPosition == position && !force) return null;

            var driverError = Driver.Move(position);
            if (driverError != null)
            {
                // The slot, and so the filter, is unknown after a driver error.
                CurrentPosition = null;
                CurrentFilter = null;
                return driverError;
            }

            // A filter name holds only for its slot; MoveTask names the filter again after this.
            if (CurrentPosition != position) CurrentFilter = null;
            CurrentPosition = position;
            return null;
        }
    }
}
