/*
 * Drives an illumination module through a single driver. It keeps four groups of user settings:
 * device, illumination, per-objective offsets and position alignment. Each group has a pending
 * copy that callers edit and an active copy that is read when settings are applied or saved.
 * FreezeUserSettings and UnfreezeUserSettings switch between the two. Initialize loads everything,
 * and LoadDependencies must then supply the objective block. Update keeps the per-medium offsets
 * keyed to current immersion medium names. SetTask merges illumination, position and objective
 * offsets, sends only the branch and the Z values to the driver, and publishes all the results as
 * observable properties.
 */
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using IlluminationModule.Models.Settings;
using IlluminationModule.Models;
using IlluminationModule.Services.Devices.Models.Settings;
using IlluminationModule.Services.Drivers;
using ObjectiveBlock;
using ObjectiveBlock.Models.Settings;
using StageXYZ.Services.Devices;
using System.Collections.Immutable;
using IlluminationModule.Services.Devices.Models.Commands;
using SoftwareCommon;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;

namespace IlluminationModule.Services.Devices;

/// <summary>
/// Represents the illumination module device
/// </summary>
public class IlluminationModuleDevice : BaseDevice<IIlluminationModuleDriver>, ISettableDevice
{
    #region Constants

    /// <summary>
    /// The illumination settings list and the objective offset list are both stored under this
    /// name. Objective settings are loaded and saved with extra flags so that the two lists can
    /// share the same settings file.
    /// </summary>
    private const string DeviceUserSettingsName = "DeviceSettings";
    private const string IlluminationSettingsName = "IlluminationSettings";
    private const string IlluminationFactorySettingsName = "IlluminationFactorySettings";
    private const string PositionAlignmentSettingsName = "PositionAlignmentSettings";

    /// <summary>
    /// While the current user holds this permission, the X and Z current-value properties report 0
    /// or null instead of their stored values.
    /// </summary>
    public const string BaseOffsetsAlignmentModePermission = "BaseOffsetsAlignment";

    #endregion

    #region Variables

    /// <summary>
    /// Pending objects are the ones edited through the public properties. Active objects are what
    /// SetTask, SaveUserSettings and the offset queries read. The two are the same instance except
    /// between FreezeUserSettings and UnfreezeUserSettings.
    /// </summary>
    private IlluminationModuleDeviceUserSettings _activeDeviceUserSettings;
    private IlluminationModuleDeviceUserSettings _pendingDeviceUserSettings;

    /// <summary>
    /// The active lists are not readonly because FreezeUserSettings replaces them with clones. The
    /// pending lists are created once in the constructor and never replaced.
    /// </summary>
    private UserSettingsList<IlluminationUserSettings> _activeIlluminationUserSettings;
    private readonly UserSettingsList<IlluminationUserSettings> _pendingIlluminationUserSettings;

    private UserSettingsList<IlluminationObjectiveUserSettings> _activeIlluminationObjectiveSettings;
    private readonly UserSettingsList<IlluminationObjectiveUserSettings> _pendingIlluminationObjectiveSettings;

    private UserSettingsList<PositionAlignmentUserSettings> _activePositionAlignmentUserSettings;
    private readonly SynchronizedUserSettingsList<PositionAlignmentUserSettings> _pendingPositionAlignmentUserSettings;

    /// <summary>
    /// Set by LoadDependencies. Update, UpdateObjectiveOffsets, SetObjectiveOffsets,
    /// ClearRotationRange and GetObjectiveOffsets dereference it without a null check, so it has to
    /// be set before any of them run.
    /// </summary>
    private ObjectiveBlockComponent _objectiveBlockComponent;
    /// <summary>
    /// Both version fields start at -1, so the first Update call sees a change and runs both
    /// synchronisation passes.
    /// </summary>
    private int _objectiveMediaStructureVersion = -1;
    private int _objectiveMediaNamesVersion = -1;
    private Dictionary<int, BaseOffsets> _baseOffsets;
    /// <summary>
    /// Maps each immersion medium object to the name it had when Update last ran. A rename can then
    /// be detected by comparing it with the object's current Name.
    /// </summary>
    private readonly Dictionary<ImmersionMediumUserSettings, string> _lastUsedMediumNames = new();

    /// <summary>
    /// These backing fields hold the last values computed by SetTask. The public properties expose
    /// them through GetProperty/SetProperty.
    /// </summary>
    private string _currentIllumination;
    private string _currentPosition;
    private int _currentBranch;
    private double _currentTranslationX;
    private double _currentRotationX;
    private double? _currentMinRotationX;
    private double? _currentMaxRotationX;
    private double _currentTranslationZ;
    private double _currentTranslationZUser;
    private double _currentRotationZ;
    private double _currentScanner1Offset;
    private double _currentScanner2Offset;
    private double _currentScanner3Offset;
    private double _currentScanner4Offset;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the IlluminationModuleDevice class.
    /// </summary>
    public IlluminationModuleDevice()
    {
        // Each active list starts as the same instance as its pending list, so no change is
        // pending until FreezeUserSettings clones them.
        _pendingIlluminationUserSettings = new("Illumination");
        _pendingIlluminationUserSettings.SetOwner(this);
        _activeIlluminationUserSettings = _pendingIlluminationUserSettings;

        _pendingIlluminationObjectiveSettings = new("Illumination");
        _pendingIlluminationObjectiveSettings.SetOwner(this);
        _activeIlluminationObjectiveSettings = _pendingIlluminationObjectiveSettings;

        _pendingPositionAlignmentUserSettings = new("Position");
        _pendingPositionAlignmentUserSettings.SetOwner(this);
        _activePositionAlignmentUserSettings = _pendingPositionAlignmentUserSettings;
    }

    #endregion

    #region Properties

    #region Device

    /// <summary>
    /// Gets an immutable list of the drivers types suitable for the device.
    /// </summary>
    protected override IImmutableList<Type> DriversType => ImmutableList.Create(typeof(SoftwareIlluminationModuleDriver));

    #endregion

    #region Settings

    /// <summary>
    /// Gets the device settings.
    /// </summary>
    public IlluminationModuleComponentSettings DeviceSettings { get; private set; }

    /// <summary>
    /// Gets the illumination settings.
    /// An instance is created from a file during the device initialization,
    /// When user settings are saved the device settings are saved in the same file.
    /// </summary>
    public UserSettingsList<IlluminationUserSettings> IlluminationSettings => _pendingIlluminationUserSettings;

    /// <summary>
    /// Gets the illumination objective settings.
    /// An instance is created from a file during the device initialization,
    /// When user settings are saved the device settings are saved in the same file.
    /// </summary>
    public UserSettingsList<IlluminationObjectiveUserSettings> IlluminationObjectiveSettings => _pendingIlluminationObjectiveSettings;

    /// <summary>
    /// Gets the position alignment settings.
    /// An instance is created from a file during the device initialization.
    /// </summary>
    public SynchronizedUserSettingsList<PositionAlignmentUserSettings> PositionAlignmentSettings => _pendingPositionAlignmentUserSettings;

    /// <summary>
    /// Gets the illumination user settings.
    /// </summary>
    public IUserSettingsList<UserSettingsItem> Settings => IlluminationSettings;

    /// <summary>
    /// Gets the mode of the flip positions.
    /// </summary>
    public SetMode SetMode => DeviceSettings.SetMode;

    /// <summary>
    /// Gets the label of the push/pull switch
    /// </summary>
    public string SetLabel => DeviceSettings.SetLabel;

    /// <summary>
    /// Gets the linked device of the switch
    /// </summary>
    public string SetLinkedDevice => DeviceSettings.SetLinkedDevice;

    #endregion

    /// <summary>
    /// Adds this device's command types to those inherited from the base device.
    /// </summary>
    public override IImmutableList<Type> CommandsType => base.CommandsType.AddRange(new[]
    {
        typeof(ClearRotationRangeCommand),
        typeof(CurrentIlluminationGetCommand),
        typeof(GetIlluminationListCommand),
        typeof(GetObjectiveBlockAlignmentCommand),
        typeof(IlluminationGetCommand),
        typeof(IlluminationSetCommand),
        typeof(OffsetBaseGetCommand),
        typeof(OffsetsBaseSetCommand),
        typeof(PositionAlignmentGetCommand),
        typeof(PositionAlignmentSetCommand),
        typeof(SetObjectiveBlockAlignmentCommand),
        typeof(UpdateObjectiveBlockAlignmentCommand),
    });

    /// <summary>
    /// Returns true when there are changes in the settings. The changes have not been sent t the object yet.
    /// </summary>
    public override bool HasPendingChanges
    {
        get
        {
            // Any of the four groups with differing versions is enough to report pending changes.
            // The groups are checked in turn and the first difference returns.
            lock (ObjectLock)
            {
                // Compares modification counters: the active lists are the same objects as the
                // pending ones until FreezeUserSettings clones them.
                if (_pendingDeviceUserSettings.ModifiedVersion != _activeDeviceUserSettings.ModifiedVersion)
                {
                    return true;
                }

                if (_pendingIlluminationUserSettings.ModifiedVersion != _activeIlluminationUserSettings.ModifiedVersion)
                {
                    return true;
                }

                if (_pendingPositionAlignmentUserSettings.ModifiedVersion != _activePositionAlignmentUserSettings.ModifiedVersion)
                {
                    return true;
                }

                if (_pendingIlluminationObjectiveSettings.ModifiedVersion != _activeIlluminationObjectiveSettings.ModifiedVersion)
                {
                    return true;
                }

                return false;
            }
        }
    }

    /// <summary>
    /// Gets the base offsets of all branches.
    /// </summary>
    public IImmutableList<BaseOffsets> BaseOffsets
    {
        get
        {
            lock (ObjectLock)
            {
                // Returns a snapshot array, so callers can enumerate it while SetBaseOffsets
                // replaces the dictionary.
                return _baseOffsets.Values.ToImmutableArray();
            }
        }
    }

    /// <summary>
    /// Gets the current illumination. Returns null if illumination is in a transition state.
    /// </summary>
    public string CurrentIllumination
    {
        // Set to null by DisconnectTask and when the driver reports a failure in SetTask.
        get => GetProperty(ref _currentIllumination);
        private set => SetProperty(ref _currentIllumination, value);
    }

    /// <summary>
    /// Gets the current position. Returns null if position is not found.
    /// </summary>
    public string CurrentPosition
    {
        get => GetProperty(ref _currentPosition);
        private set => SetProperty(ref _currentPosition, value);
    }

    public int CurrentBranch
    {
        get => GetProperty(ref _currentBranch);
        private set => SetProperty(ref _currentBranch, value);
    }

    public double CurrentTranslationX
    {
        // The X and Z getters below check the permission on every read. With it they return 0 (or
        // null for the rotation limits), and the stored field is left unchanged.
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? 0 : GetProperty(ref _currentTranslationX);
        private set => SetProperty(ref _currentTranslationX, value);
    }

    public double CurrentRotationX
    {
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? 0 : GetProperty(ref _currentRotationX);
        private set => SetProperty(ref _currentRotationX, value);
    }

    public double? CurrentMinRotationX
    {
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? null : GetProperty(ref _currentMinRotationX);
        private set => SetProperty(ref _currentMinRotationX, value);
    }

    public double? CurrentMaxRotationX
    {
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? null : GetProperty(ref _currentMaxRotationX);
        private set => SetProperty(ref _currentMaxRotationX, value);
    }

    public double CurrentTranslationZ
    {
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? 0 : GetProperty(ref _currentTranslationZ);
        private set => SetProperty(ref _currentTranslationZ, value);
    }

    public double CurrentTranslationZUser
    {
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? 0 : GetProperty(ref _currentTranslationZUser);
        private set => SetProperty(ref _currentTranslationZUser, value);
    }

    public double CurrentRotationZ
    {
        get => Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? 0 : GetProperty(ref _currentRotationZ);
        private set => SetProperty(ref _currentRotationZ, value);
    }

    public double CurrentScanner1Offset
    {
        // Scanner offsets are not affected by the alignment permission.
        get => GetProperty(ref _currentScanner1Offset);
        private set => SetProperty(ref _currentScanner1Offset, value);
    }

    public double CurrentScanner2Offset
    {
        get => GetProperty(ref _currentScanner2Offset);
        private set => SetProperty(ref _currentScanner2Offset, value);
    }

    public double CurrentScanner3Offset
    {
        get => GetProperty(ref _currentScanner3Offset);
        private set => SetProperty(ref _currentScanner3Offset, value);
    }

    public double CurrentScanner4Offset
    {
        get => GetProperty(ref _currentScanner4Offset);
        private set => SetProperty(ref _currentScanner4Offset, value);
    }

    #endregion

    #region Methods

    #region Initializing and further using

    /// <summary>
    /// Initializes the device instance
    /// </summary>
    /// <param name="name">Device name</param>
    /// <param name="services">Object encapsulating services that are set by the end user
    /// and that are available for the microscope software.</param>
    /// <returns>null in the success case, otherwise a message</returns>
    public override string Initialize(string name, MicroscopeAppServices services)
    {
        // Each step returns on the first error message, and later steps assume the earlier ones
        // succeeded. Base offsets, for example, rely on DeviceSettings being loaded and validated.
        var msg = base.Initialize(name, services);
        if (msg != null)
        {
            return msg;
        }
        // A settings-load failure is returned with a prefix, and DeviceSettings is not assigned in
        // that case.
        msg = services.SettingsManager.LoadComponentSettings<IlluminationModuleComponentSettings>(name, out var deviceSettings);
        if (msg != null)
        {
            return $"Settings are not valid. {msg}";
        }
        DeviceSettings = deviceSettings;
        msg = DeviceSettings.ValidateSettings();
        if (msg != null)
        {
            return $"Settings are not valid. {msg}";
        }
        // A duplicated branch in the configured base offsets makes initialization fail.
        msg = SetBaseOffsets(DeviceSettings.BaseOffsets);
        if (msg != null)
        {
            return $"Settings are not valid: {msg}";
        }
        // The device user settings object is replaced here, so SetOwner and the active reference
        // have to be set again from this loaded instance.
        msg = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName, 
          out _pendingDeviceUserSettings);
        if (msg != null)
        {
            return $"User settings are not valid. {msg}";
        }
        _pendingDeviceUserSettings.SetOwner(this);
        _activeDeviceUserSettings = _pendingDeviceUserSettings;

        msg = services.SettingsManager.LoadUserSettingsList(name, IlluminationSettingsName,
          _pendingIlluminationUserSettings);
        if (msg != null)
        {
            return $"Illumination settings are not valid. {msg}";
        }

        // Reads from the same file name as the illumination list, using the extra flags.
        msg = services.SettingsManager.LoadUserSettingsList(name, IlluminationSettingsName,
            _pendingIlluminationObjectiveSettings, true, true);
        if (msg != null)
        {
            return $"Illumination objective settings are not valid. {msg}";
        }
        // Guarantees that every illumination name has an objective offset item.
        // UpdateObjectiveOffsets and RestoreFactoryOffsets depend on this and look up that item
        // without a null check. For example, illuminations "A" and "B" with only "A" stored gives
        // a new empty item for "B".
        foreach (var illuminationName in IlluminationSettings.Names)
        {
            if (IlluminationObjectiveSettings.GetItem(illuminationName) == null)
            {
                _ = IlluminationObjectiveSettings.AddNewItem(illuminationName);
            }
        }

        // The extra flag is passed to the synchronized position list, whose source list is
        // attached later by LoadDependencies.
        msg = services.SettingsManager.LoadUserSettingsList(name, PositionAlignmentSettingsName, 
        _pendingPositionAlignmentUserSettings, true);
        if (msg != null)
        {
            return $"Position alignment settings are not valid. {msg}";
        }

        return null;
    }

    /// <summary>
    /// A null stage leaves the position alignment list without a source list. The objective block
    /// is stored even when it is null.
    /// </summary>
    public void LoadDependencies(StageXYZDevice stageXYZDevice, ObjectiveBlockComponent objectiveBlockComponent)
    {
        if (stageXYZDevice != null)
        {
            _pendingPositionAlignmentUserSettings.SourceList = stageXYZDevice.PositionSettings;
        }
        _objectiveBlockComponent = objectiveBlockComponent;
    }

    /// <summary>
    /// Runs two passes under the immersion medium list's lock. The first follows renames and the
    /// second follows additions and removals. Both run before the base update.
    /// </summary>
    protected override string Update()
    {
        lock (_objectiveBlockComponent.ImmersionMediumSettings.ObjectLock)
        {
            // The rename pass runs first. Offsets keyed by an old name are moved to the new name
            // before the structure pass would otherwise delete them as unknown.
            if (_objectiveBlockComponent.ImmersionMediumSettings.NamesModifiedVersion != _objectiveMediaNamesVersion)
            {
                _objectiveMediaNamesVersion = _objectiveBlockComponent.ImmersionMediumSettings.NamesModifiedVersion;
                // On the first run the map is empty, so this pass does nothing and the structure
                // pass fills the map.
                foreach (var (s, name) in _lastUsedMediumNames)
                {
                    if (s.Name == name)
                    {
                        continue;
                    }
                    foreach (var o in _pendingIlluminationObjectiveSettings.GetItems())
                    {
                        // Objective items with no entry under the old name are left as they are.
                        if (o.ObjectiveOffsets?.ContainsKey(name) != true)
                        {
                            continue;
                        }
                        // Example: a medium recorded as "Oil" that is now named "Oil2" moves each
                        // item's "Oil" offset to the key "Oil2". The old key is removed first and
                        // then the new one is set.
                        var offset = o.ObjectiveOffsets[name];
                        var newOffsets = o.ObjectiveOffsets.Remove(name);
                        newOffsets = newOffsets.SetItem(s.Name, offset);
                        o.ObjectiveOffsets = newOffsets;
                    }
                    // Records the new name, so the same medium is not moved again on the next
                    // names-version change.
                    _lastUsedMediumNames[s] = s.Name;
                }
            }

            // Medium objects whose current name no longer finds an item are dropped from the map.
            // Media that have not been seen yet are added with their current name.
            if (_objectiveBlockComponent.ImmersionMediumSettings.StructureModifiedVersion != _objectiveMediaStructureVersion)
            {
                _objectiveMediaStructureVersion = _objectiveBlockComponent.ImmersionMediumSettings.StructureModifiedVersion;
                var removedMediums = new List<ImmersionMediumUserSettings>();
                // Removals are collected into a separate list first, because removing entries
                // while enumerating the dictionary's keys is not allowed.
                foreach (var key in _lastUsedMediumNames.Keys)
                {
                    if (_objectiveBlockComponent.ImmersionMediumSettings.GetItem(key.Name) == null)
                    {
                        removedMediums.Add(key);
                    }
                }

                foreach (var medium in removedMediums)
                {
                    _lastUsedMediumNames.Remove(medium);
                }

                // Newly added media are recorded under their current name, so later renames can be
                // followed.
                foreach (var medium in _objectiveBlockComponent.ImmersionMediumSettings.GetItems())
                {
                    if (_lastUsedMediumNames.ContainsKey(medium) == false)
                    {
                        _lastUsedMediumNames.Add(medium, medium.Name);
                    }
                }

                // Offsets whose medium name no longer exists are removed from every objective
                // item.
                foreach (var o in _pendingIlluminationObjectiveSettings.GetItems())
                {
                    if (o.ObjectiveOffsets == null)
                    {
                        continue;
                    }
                    var modifiedOffsets = o.ObjectiveOffsets;
                    foreach (var name in o.ObjectiveOffsets.Keys)
                    {
                        if (_objectiveBlockComponent.ImmersionMediumSettings.GetItem(name) == null)
                        {
                            modifiedOffsets = modifiedOffsets.Remove(name);
                        }
                    }

                    // Reassigns only when something was removed, so items that did not change are
                    // not modified.
                    if (modifiedOffsets.Count != o.ObjectiveOffsets.Count)
                    {
                        o.ObjectiveOffsets = modifiedOffsets;
                    }
                }
            }
        }

        // Base update runs after medium synchronisation, and its result is returned.
        return base.Update();
    }

    #region UserSettings

    /// <summary>
    /// Writes the active group objects in a fixed order and returns the first error. Groups after a
    /// failure are not written. Returns null once all four succeed.
    /// </summary>
    public override string SaveUserSettings(string directory)
    {
        lock (ObjectLock)
        {
            var msg = Services.SettingsManager.SaveSettings(directory, Name, DeviceUserSettingsName,
                _activeDeviceUserSettings);
            if (msg != null)
            {
                return msg;
            }

            msg = Services.SettingsManager.SaveSettings(directory, Name, IlluminationSettingsName,
                _activeIlluminationUserSettings);
            if (msg != null)
            {
                return msg;
            }

            // Uses the same file name as the illumination list, with the flag that lets both lists
            // share it.
            msg = Services.SettingsManager.SaveSettings(directory, Name, IlluminationSettingsName,
                _activeIlluminationObjectiveSettings, true);
            if (msg != null)
            {
                return msg;
            }

            msg = Services.SettingsManager.SaveSettings(directory, Name, PositionAlignmentSettingsName,
                _activePositionAlignmentUserSettings);
            if (msg != null)
            {
                return msg;
            }
        }

        return default;
    }

    /// <summary>
    /// Clones every pending object into its active slot under the lock. Later edits then change
    /// only the pending side, and HasPendingChanges reports them.
    /// </summary>
    public override void FreezeUserSettings()
    {
        lock (ObjectLock)
        {
            _activeDeviceUserSettings = (IlluminationModuleDeviceUserSettings)_pendingDeviceUserSettings.Clone();
            _activeIlluminationUserSettings = (UserSettingsList<IlluminationUserSettings>)_pendingIlluminationUserSettings.Clone();
            _activeIlluminationObjectiveSettings = (UserSettingsList<IlluminationObjectiveUserSettings>)_pendingIlluminationObjectiveSettings.Clone();
            _activePositionAlignmentUserSettings = (UserSettingsList<PositionAlignmentUserSettings>)_pendingPositionAlignmentUserSettings.Clone();
        }
    }

    /// <summary>
    /// Points active back at the pending instances, so the two are again the same objects and their
    /// versions match.
    /// </summary>
    public override void UnfreezeUserSettings()
    {
        lock (ObjectLock)
        {
            _activeDeviceUserSettings = _pendingDeviceUserSettings;
            _activeIlluminationUserSettings = _pendingIlluminationUserSettings;
            _activeIlluminationObjectiveSettings = _pendingIlluminationObjectiveSettings;
            _activePositionAlignmentUserSettings = _pendingPositionAlignmentUserSettings;
        }
    }

    /// <summary>
    /// Reads the active list. An unknown name returns an error message and leaves the description
    /// empty.
    /// </summary>
    public string GetSettingsDescription(string settings, out string description)
    {
        description = "";
        IlluminationUserSettings illuminationSettings;
        lock (ObjectLock)
        {
            illuminationSettings = _activeIlluminationUserSettings.GetItem(settings);
        }

        if (illuminationSettings == null)
        {
            return $"Illumination settings '{settings}' does not exit.";
        }
        // With the "0.#" format, 12.34 becomes "12.3" and 5.0 becomes "5".
        description = $"transl. X: {illuminationSettings.TranslationX:0.#}µm";
        description += $", rot. X: {illuminationSettings.RotationX:0.#}deg";
        description += $", transl. Z: {illuminationSettings.TranslationZ:0.#}µm";
        description += $", rot. Z: {illuminationSettings.RotationZ:0.#}deg";

        return default;
    }

    #endregion UserSettings

    #region Base and objective offsets

    /// <summary>
    /// Validates the list before taking the lock, so a duplicate branch returns a message and
    /// leaves the current offsets untouched.
    /// </summary>
    public string SetBaseOffsets(IImmutableList<BaseOffsets> baseOffsets)
    {
        if (baseOffsets == null)
        {
            throw new ArgumentNullException();
        }
        // Offsets are keyed by branch number. SetTask looks them up with the branch of the applied
        // illumination.
        var newBaseOffsets = new Dictionary<int, BaseOffsets>();
        foreach (var offsets in baseOffsets)
        {
            // Example: branches 1, 2, 1 fail on the third entry with "defined more than once".
            if (newBaseOffsets.ContainsKey(offsets.Branch))
            {
                return $"Base offset for branch {offsets.Branch} defined more than once.";
            }
            newBaseOffsets.Add(offsets.Branch, offsets);
        }

        // Replaces the whole dictionary in one step and raises the modified notification.
        lock (ObjectLock)
        {
            _baseOffsets = newBaseOffsets;
            OnModified();
        }

        return default;
    }

    /// <summary>
    /// Copies the current base offsets into a new DeviceSettings record and saves the component
    /// settings under the device name.
    /// </summary>
    public string SaveBaseOffsets()
    {
        lock (ObjectLock)
        {
            DeviceSettings = DeviceSettings with { BaseOffsets = BaseOffsets };
            return Services.SettingsManager.SaveComponentSettings(Name, DeviceSettings);
        }
    }

    /// <summary>
    /// Reads the active list for the medium the objective block currently reports. With no
    /// objective block or no medium, the lookup key is "" and the result is usually false.
    /// </summary>
    public bool HasObjectiveOffsets(string illuminationSettings)
    {
        var objectiveOffsets = _activeIlluminationObjectiveSettings.GetItem(illuminationSettings);
        return objectiveOffsets?.ObjectiveOffsets?.ContainsKey(_objectiveBlockComponent?.ActiveCurrentImmersionMedium ?? "") ?? false;
    }

    /// <summary>
    /// Defaults to the illumination that is currently applied. An unknown illumination or medium
    /// returns a new, default ObjectiveOffsets instead of null.
    /// </summary>
    public ObjectiveOffsets GetActiveObjectiveOffsets(string illuminationSettings = null)
    {
        illuminationSettings ??= CurrentIllumination;
        var objectiveOffsets = _activeIlluminationObjectiveSettings.GetItem(illuminationSettings);
        // SetTask adds the returned values to the illumination's own values.
        return objectiveOffsets?.ObjectiveOffsets?.GetValueOrDefault(_objectiveBlockComponent?.ActiveCurrentImmersionMedium ?? "")
            ?? new ObjectiveOffsets();
    }

    /// <summary>
    /// Moves the illumination's X and Z values into the objective offsets for the current medium
    /// and then zeroes them. The sum that SetTask applies stays the same.
    /// </summary>
    public string UpdateObjectiveOffsets(string illuminationName = null)
    {
        // Checks that a medium is selected before taking the lock, so nothing changes without a
        // medium.
        var medium = _objectiveBlockComponent.ActiveCurrentImmersionMedium;
        if (medium == null)
        {
            return "No immersion medium selected in the objective block.";
        }
        lock (ObjectLock)
        {
            IReadOnlyList<IlluminationUserSettings> settings;
            // A null name processes every illumination. Otherwise only the named one is processed,
            // and an unknown name becomes a null element.
            if (illuminationName == null)
            {
                settings = IlluminationSettings.GetItems();
            }
            else
            {
                settings = new IlluminationUserSettings[] {IlluminationSettings.GetItem(illuminationName)};
            }
            // An unknown illumination name is rejected here before any value is changed.
            if (settings.Any(s => s == null))
            {
                return $"Illumination settings '{illuminationName}' does not exit.";
            }

            // The objective item exists for every illumination because Initialize adds missing
            // ones.
            foreach (var s in settings)
            {
                var o = IlluminationObjectiveSettings.GetItem(s.Name);
                o.ObjectiveOffsets ??= ImmutableDictionary<string, ObjectiveOffsets>.Empty;
                var offset = o.ObjectiveOffsets.GetValueOrDefault(medium, new ObjectiveOffsets());

                // Example: offset TranslationX 2 and illumination TranslationX 3 store 5 in the
                // offset. After the zeroing below, SetTask still computes 0 + 5 = 5. The min and
                // max rotation limits are kept as they were.
                o.ObjectiveOffsets = o.ObjectiveOffsets.SetItem(medium, offset with
                {
                    TranslationX = offset.TranslationX + s.TranslationX,
                    RotationX = offset.RotationX + s.RotationX,
                    TranslationZ = offset.TranslationZ + s.TranslationZ,
                    RotationZ = offset.RotationZ + s.RotationZ,
                });

                // Zeroing after the sum keeps the combined value the same. Without it, the
                // illumination value would be applied twice.
                s.TranslationX = 0;
                s.RotationX = 0;
                s.TranslationZ = 0;
                s.RotationZ = 0;
            }

            // Saves only the objective list, using the device name and the shared file name. The
            // zeroed illumination values are changed in the pending list and are not saved here.
            var msg = Services.SettingsManager
                .SaveUserSettingsList(Name, IlluminationSettingsName, IlluminationObjectiveSettings, true);
            if (msg != null)
            {
                return msg;
            }
        }

        return default;
    }

    /// <summary>
    /// Each null argument keeps the stored value for the current medium. Because of this, the
    /// rotation limits can only be cleared through ClearRotationRange.
    /// </summary>
    public string SetObjectiveOffsets(string illuminationName, double? translationX = null, double? rotationX = null,
      double? minRotationX = null, double? maxRotationX = null, double? translationZ = null, double? rotationZ = null)
    {
        var medium = _objectiveBlockComponent.ActiveCurrentImmersionMedium;
        if (medium == null)
        {
            return "No immersion medium selected in the objective block.";
        }
        IlluminationObjectiveUserSettings settings;
        lock (ObjectLock)
        {
            settings = IlluminationObjectiveSettings.GetItem(illuminationName);
            if (settings == null)
            {
                return $"Illumination settings '{illuminationName}' does not exit.";
            }

            // Creates an empty dictionary for an item that has no offsets yet. An unknown medium
            // then starts from default offsets.
            settings.ObjectiveOffsets ??= ImmutableDictionary<string, ObjectiveOffsets>.Empty;
            var offsets = settings.ObjectiveOffsets.GetValueOrDefault(medium, new ObjectiveOffsets());

            // Builds a new offsets object from the six listed values, with each one taken from the
            // argument or the existing offset.
            settings.ObjectiveOffsets = settings.ObjectiveOffsets.SetItem(medium, new ObjectiveOffsets
            {
                TranslationX = translationX ?? offsets.TranslationX,
                RotationX = rotationX ?? offsets.RotationX,
                MinRotationX = minRotationX ?? offsets.MinRotationX,
                MaxRotationX = maxRotationX ?? offsets.MaxRotationX,
                TranslationZ = translationZ ?? offsets.TranslationZ,
                RotationZ = rotationZ ?? offsets.RotationZ,
            });
        }
        return null;
    }

    /// <summary>
    /// Sets only the min and max rotation limits for the current medium to null. SetTask then also
    /// computes null limits, because adding to null gives null.
    /// </summary>
    public string ClearRotationRange(string illuminationName)
    {
        var medium = _objectiveBlockComponent.ActiveCurrentImmersionMedium;
        if (medium == null)
        {
            return "No immersion medium selected in the objective block.";
        }
        IlluminationObjectiveUserSettings settings;
        lock (ObjectLock)
        {
            settings = IlluminationObjectiveSettings.GetItem(illuminationName);
            if (settings == null)
            {
                return "Illumination settings '" + illuminationName + "' does not exit.";
            }

            settings.ObjectiveOffsets ??= ImmutableDictionary<string, ObjectiveOffsets>.Empty;
            var offsets = settings.ObjectiveOffsets.GetValueOrDefault(medium, new ObjectiveOffsets());

            // Uses "with" so the translation and rotation offsets stay unchanged.
            settings.ObjectiveOffsets = settings.ObjectiveOffsets.SetItem(medium, offsets with
            {
                MinRotationX = null,
                MaxRotationX = null
            });
        }

        return null;
    }

    /// <summary>
    /// currentMedium is assigned before validation, so callers get null when no medium is selected.
    /// objectiveOffsets stays null on every error path.
    /// </summary>
    public string GetObjectiveOffsets(string illuminationName, out string currentMedium, out ObjectiveOffsets objectiveOffsets)
    {
        objectiveOffsets = null;
        currentMedium = _objectiveBlockComponent.ActiveCurrentImmersionMedium;
        if (currentMedium == null)
        {
            return "No immersion medium selected in the objective block.";
        }
        IlluminationObjectiveUserSettings settings;
        lock (ObjectLock)
        {
            settings = IlluminationObjectiveSettings.GetItem(illuminationName);
            if (settings == null)
            {
                return $"Illumination settings '{illuminationName}' does not exit.";
            }

            // A read can still assign an empty dictionary to an item that had no offsets.
            settings.ObjectiveOffsets ??= ImmutableDictionary<string, ObjectiveOffsets>.Empty;
            objectiveOffsets = settings.ObjectiveOffsets.GetValueOrDefault(currentMedium, new ObjectiveOffsets());
        }
        return null;
    }

    /// <summary>
    /// Saves the active objective list under the factory file name, as the reference that
    /// RestoreFactoryOffsets reads.
    /// </summary>
    public string SaveFactoryOffsets()
    {
        return Services.SettingsManager.SaveUserSettingsList(Name, IlluminationFactorySettingsName,
                _activeIlluminationObjectiveSettings, true);
    }

    /// <summary>
    /// Restores only the current medium's offsets from the factory file. The offsets for other
    /// media are left unchanged.
    /// </summary>
    public string RestoreFactoryOffsets()
    {
        var factorySettings = new UserSettingsList<IlluminationObjectiveUserSettings>("");
        // Loads into a separate list, so a failed or partial file leaves the device's settings
        // untouched.
        var msg = Services.SettingsManager.LoadUserSettingsList(Name, IlluminationFactorySettingsName, factorySettings, false, true);
        if (msg != default)
        {
            return "Illumination objective settings are not valid. " + msg;   
        }

        // The factory file is loaded before the medium is checked, so a missing medium is reported
        // only after a successful load.
        var medium = _objectiveBlockComponent?.ActiveCurrentImmersionMedium;
        if (medium == null)
        {
            return "No immersion medium is currently selected.";
        }

        lock (ObjectLock)
        {
            // Every illumination is checked before any is changed. A missing illumination or
            // medium in the factory data stops the restore with nothing modified.
            foreach (var name in IlluminationObjectiveSettings.Names)
            {
                var factoryOffsets = factorySettings.GetItem(name);
                if (factoryOffsets == null)
                {
                    return $"Factory settings do not contain illumination '{name}'.";
                }

                if (factoryOffsets.ObjectiveOffsets?.ContainsKey(medium) != true)
                {
                    return $"Factory settings of illumination '{name}' do not contain offsets for medium '{medium}'.";
                }
            }

            // The lookups and the indexer here cannot fail, because the loop above checked every
            // name and the medium.
            foreach (var objectiveOffsets in IlluminationObjectiveSettings.GetItems())
            {
                var factoryOffsetsForMedium = factorySettings.GetItem(objectiveOffsets.Name).ObjectiveOffsets[medium];
                var offsets = objectiveOffsets.ObjectiveOffsets ?? ImmutableDictionary<string, ObjectiveOffsets>.Empty;
                objectiveOffsets.ObjectiveOffsets = offsets.SetItem(medium, factoryOffsetsForMedium);
            }
        }

        return default;
    }

    #endregion

    #region Deviceflow control

    /// <summary>
    /// Once the base connection succeeds, the illumination named in the device user settings is
    /// applied. SetTask is called directly here and not through InvokeTask.
    /// </summary>
    protected override string ConnectTask()
    {
        var msg = base.ConnectTask();
        if (msg != null)
        {
            return msg;
        }
        string illumination;
        lock (ObjectLock)
        {
            // Reads from the active device settings under the lock. A frozen copy is used while
            // one exists.
            illumination = _activeDeviceUserSettings.IlluminationSettings;
        }

        // Errors from applying the stored illumination are returned as connection errors.
        return SetTask(illumination);
    }

    /// <summary>
    /// Clears the applied illumination and position so they read as unknown while disconnected.
    /// </summary>
    protected override string DisconnectTask()
    {
        CurrentIllumination = null;
        CurrentPosition = null;
        return base.DisconnectTask();
    }

    /// <summary>
    /// Sets the illumination parameter values.
    /// </summary>
    /// <param name="settings">The name of the illumination settings</param>
    /// <param name="position">The name of the position alignment settings, or null</param>
    /// <returns>The result of the device task.</returns>
    public DeviceTaskResult Set(string settings, string position = null)
        => InvokeTask(() => SetTask(settings, position), nameof(Set));

    /// <summary>
    /// Same work as Set, but it starts the task and returns without waiting for it to finish. It
    /// uses the same task name.
    /// </summary>
    public DeviceTaskResult BeginSet(string settings, string position = null)
        => BeginInvokeTask(() => SetTask(settings, position), nameof(Set));

    /// <summary>
    /// Computes the values under the lock, sends them to the driver outside it, and then publishes
    /// every current-value property.
    /// </summary>
    private string SetTask(string settings, string position = null)
    {
        int branch;
        double translationX, rotationX, translationZ, rotationZ;
        double? minRotationX = null, maxRotationX = null;
        double translationZUser;
        string selectedPosition;
        // Reads only the active lists, so edits that are pending while settings are frozen do not
        // apply.
        lock (ObjectLock)
        {
            var s = _activeIlluminationUserSettings.GetItem(settings);
            if (s == null)
            {
                return "Settings '" + settings + "' does not exit.";
            }

            branch = s.Branch;
            translationX = s.TranslationX;
            rotationX = s.RotationX;
            translationZ = s.TranslationZ;
            rotationZ = s.RotationZ;
            selectedPosition = null;

            // An enabled position alignment replaces the illumination's TranslationZ and is
            // reported as CurrentPosition. A disabled or unknown position is ignored and
            // CurrentPosition becomes null.
            if (position != default)
            {
                var positionSettings = _activePositionAlignmentUserSettings.GetItem(position);
                if (positionSettings != default && positionSettings.Enable)
                {
                        translationZ = positionSettings.TranslationZ;
                        selectedPosition = position;
                }
            }

            // Offsets are looked up by the requested name and not by CurrentIllumination, which
            // still holds the previous illumination.
            var objectiveOffset = GetActiveObjectiveOffsets(settings);
            // TranslationZUser keeps the Z value before the objective offset is added.
            translationZUser = translationZ;
            translationX += objectiveOffset.TranslationX;
            var rawRotationX = rotationX;
            // The limits are relative to the raw rotation, and adding to a null limit gives null.
            // Example: rotation 10, offset RotationX 2, MinRotationX -5 give min 5 and rotation
            // 12.
            minRotationX = rawRotationX + objectiveOffset.MinRotationX;
            maxRotationX = rawRotationX + objectiveOffset.MaxRotationX;
            rotationX += objectiveOffset.RotationX;
            translationZ += objectiveOffset.TranslationZ;
            rotationZ += objectiveOffset.RotationZ;
        }

        // The driver receives the branch, zeros in the three slots after it, and the final Z
        // translation and rotation. X values are only published as properties.
        var msg = Driver.Set(branch, 0.0, 0.0, 0.0, translationZ, rotationZ);

        // The properties are updated even when the driver returned an error. Only illumination and
        // position are cleared on failure.
        CurrentBranch = branch;
        CurrentTranslationX = translationX;
        CurrentRotationX = rotationX;
        CurrentMinRotationX = minRotationX;
        CurrentMaxRotationX = maxRotationX;
        CurrentTranslationZ = translationZ;
        CurrentTranslationZUser = translationZUser;
        CurrentRotationZ = rotationZ;

        // Scanner offsets reset to 0 and then come from the lists. Base offsets take priority when
        // one exists for the branch.
        CurrentScanner1Offset = 0.0;
        CurrentScanner2Offset = 0.0;
        CurrentScanner3Offset = 0.0;
        CurrentScanner4Offset = 0.0;

        // Branches are used as 1-based indexes into these lists. Branch 2, for example, needs at
        // least two entries and reads index 1.
        if (DeviceSettings.Scanner1Offsets.Count > branch - 1)
        {
            CurrentScanner1Offset = DeviceSettings.Scanner1Offsets[branch - 1];
        }

        if (DeviceSettings.Scanner2Offsets.Count > branch - 1)
        {
            CurrentScanner2Offset = DeviceSettings.Scanner2Offsets[branch - 1];
        }

        // A base offset for the branch replaces all four scanner offsets, including the two that
        // were just set from the lists.
        if (_baseOffsets.TryGetValue(branch, out var o))
        {
            CurrentScanner1Offset = o.Scanner1Offset;
            CurrentScanner2Offset = o.Scanner2Offset;
            CurrentScanner3Offset = o.Scanner3Offset;
            CurrentScanner4Offset = o.Scanner4Offset;
        }

        // On failure, illumination and position are set to null so they do not report a state the
        // driver did not reach.
        if (msg != null)
        {
            CurrentIllumination = null;
            CurrentPosition = null;
            return msg;
        }

        // Success records the requested illumination and the position that was actually applied,
        // or null.
        CurrentIllumination = settings;
        CurrentPosition = selectedPosition;
        return null;
    }

    #endregion

    #endregion

    #endregion
}
