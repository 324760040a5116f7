/*
 * Controls an XYZ microscope stage through one of two drivers, keeps named stage positions and
 * Z-stack definitions, and tracks where the stage currently is. User settings exist as pending and
 * active copies: editing calls change the pending ones, while moves, Update's position matching
 * and saving read the active ones, and FreezeUserSettings/UnfreezeUserSettings switch between a
 * frozen clone and a shared instance. Initialize must run first, because most members dereference
 * the loaded component and objective settings. Movement requests are wrapped by the base class
 * task methods around private *Task methods. Those call the driver and then record the commanded
 * coordinates and named position, or clear all stage status on any driver error. Update polls the
 * driver and works out whether the stage still sits at a named position.
 */
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Logging;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.Threading;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices.Models;
using StageXYZ.Services.Drivers;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using StageXYZ.Services.Devices.Models.Commands;
using SoftwareCommon.Models.Converters;
using SoftwareCommon.Models.Math;




#nullable enable

namespace StageXYZ.Services.Devices
{
    public class StageXYZDevice : BaseDevice<IStageXYZDriver>
    {
        public const int MaxPlaneCount = 10000;


        private const string DeviceUserSettingsName = "DeviceSettings";
        private const string PositionSettingsName = "PositionSettings";
        private const string ZStackSettingsName = "ZStackSettings";

        /// <summary>
        /// Tolerances in micrometres, matching the units in the validation messages. The XY and Z
        /// tolerances are used by Update's position matching. PositionMoveMaxDistance is the
        /// per-axis arrival check in MoveTask, where one retry is made if it is exceeded.
        /// </summary>
        private const double PositionXYMaxDistance = 20;
        private const double PositionZMaxDistance = 0.3;
        private const double PositionMoveMaxDistance = 0.2;

        /// <summary>
        /// Speeds passed to MoveToTask for the load, imaging and block-exchange moves; the driver
        /// receives these values as given.
        /// </summary>
        private const int BigMoveSafeSpeed = 1000;
        private const int BigMoveMaxSpeed = 0;

        /// <summary>
        /// Axis order strings passed to Driver.Move. Block exchange uses its own fixed order, while
        /// load and imaging take their order from component settings.
        /// </summary>
        private const string DefaultMoveOrder = "XYZ";
        private const string BlockExchangeMoveOrder = "ZXY";


        private StageXYZComponentSettings? _deviceSettings;
        private StageXYZDeviceObjectiveSettings? _deviceObjectiveSettings;

        /// <summary>
        /// Device-level user settings. The active reference equals the pending one except between
        /// FreezeUserSettings and UnfreezeUserSettings, when it holds a clone.
        /// </summary>
        private StageXYZDeviceUserSettings? _activeDeviceUserSettings;
        private StageXYZDeviceUserSettings? _pendingDeviceUserSettings;

        /// <summary>
        /// Same pending/active scheme for the position and Z-stack lists. The pending lists are
        /// readonly because Initialize loads into these existing instances rather than replacing
        /// them.
        /// </summary>
        private UserSettingsList<PositionUserSettings> _activePositionUserSettings;
        private readonly UserSettingsList<PositionUserSettings> _pendingPositionUserSettings;
        private UserSettingsList<ZStackUserSettings> _activeZStackUserSettings;
        private readonly UserSettingsList<ZStackUserSettings> _pendingZStackUserSettings;


        /// <summary>
        /// One-shot hint set by StageAtPosition and consumed and cleared by the next Update,
        /// telling it which named position, stack and plane to check the measured coordinates
        /// against.
        /// </summary>
        private string? _stageAtPosition = null;
        private string? _stageAtZStack = null;
        private int? _stageAtPlane = null;

        /// <summary>
        /// XY offset applied by the last MoveTask. CoordinatesAtPositionZStack adds it to a stored
        /// position before comparing, so a stage moved to "position minus offset" still counts as
        /// at that position.
        /// </summary>
        private double _moveOffsetX = 0;
        private double _moveOffsetY = 0;

        /// <summary>
        /// Camera area-of-interest size and XY voxel size, stored by UpdateCameraInfo and exposed
        /// read-only.
        /// </summary>
        private int _cameraAOIWidth = 0;
        private int _cameraAOIHeight = 0;
        private double? _cameraVoxelXYSize = null;

        /// <summary>
        /// Last known stage state. Each field is null when unknown, for example after a driver
        /// error or disconnect.
        /// </summary>
        private double? _currentPositionX = null;
        private double? _currentPositionY = null;
        private double? _currentPositionZ = null;
        private double? _currentSpeedX = null;
        private double? _currentSpeedY = null;
        private double? _currentSpeedZ = null;
        private string? _currentPosition = null;
        private string? _currentZStack = null;
        private int? _currentPlane = null;



        /// <summary>
        /// The Z-stack list gets no item callback, while new position items get
        /// InitializePositionSettings. Active starts as an alias of pending, so HasPendingChanges
        /// reports false until a freeze.
        /// </summary>
        public StageXYZDevice() : base()
        {
            _pendingPositionUserSettings = new("Position", InitializePositionSettings);
            _pendingPositionUserSettings.SetOwner(this);
            _activePositionUserSettings = _pendingPositionUserSettings;
            _pendingZStackUserSettings = new("Stack", null);
            _pendingZStackUserSettings.SetOwner(this);
            _activeZStackUserSettings = _pendingZStackUserSettings;
        }


        #region Properties

        /// <summary>
        /// The driver types this device can be configured with; the base class picks among them.
        /// </summary>
        protected override IImmutableList<Type> DriversType => [typeof(Drivers.SmarActMCSStageXYZDriver.SmarActMCSStageXYZDriver), 
                                                                typeof(Drivers.SoftwareStageXYZDriver.SoftwareStageXYZDriver)];

        public UserSettingsList<PositionUserSettings> PositionSettings => _pendingPositionUserSettings;
        public UserSettingsList<ZStackUserSettings> ZStackSettings => _pendingZStackUserSettings;
        /// <summary>
        /// Sign applied to every plane and Z-offset calculation. BeginMoveTop and BeginMoveBottom
        /// treat the value 1 as one direction and anything else as the other. This requires
        /// Initialize to have loaded the objective settings.
        /// </summary>
        public int ZStackDirection    //Stack move direction to focus (or to position Z)
        { get
            {
                return _deviceObjectiveSettings!.StackDirection;
            }
        }


        public override IImmutableList<Type> CommandsType
        {
            // Extends the base command list with this device's stage commands.
            get => base.CommandsType.AddRange([typeof(ForgetCurrentPositionCommand),
                                               typeof(GetCoordinatesCommand), 
                                               typeof(GetZStackCommand), 
                                               typeof(GetZStackNamesCommand), 
                                               typeof(MoveCommand),
                                               typeof(MoveToCommand), 
                                               typeof(PositionGetCommand), 
                                               typeof(PositionNamesGetCommand), 
                                               typeof(PositionSetCommand), 
                                               typeof(SetZStackCommand)]);
        }


        /// <summary>
        /// Compares version counters of the pending and active lists. While unfrozen both fields
        /// reference the same instance, so the counters always match; they can only differ after
        /// FreezeUserSettings has cloned.
        /// </summary>
        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    if (_pendingPositionUserSettings.ModifiedVersion != _activePositionUserSettings.ModifiedVersion)
                        return true;
                    if (_pendingZStackUserSettings.ModifiedVersion != _activeZStackUserSettings.ModifiedVersion)
                        return true;

                    return false;
                }
            }
        }



        /// <summary>
        /// Reads the pending device settings under their own lock. ActiveMinTileOverlap below reads
        /// the possibly frozen copy instead.
        /// </summary>
        public double MinTileOverlap
        {
            get
            {
                lock (_pendingDeviceUserSettings!.ObjectLock)
                    return _pendingDeviceUserSettings.MinTileOverlap;
            }
        }

        public double ActiveMinTileOverlap
        {
            get
            {
                lock (_activeDeviceUserSettings!.ObjectLock)
                    return _activeDeviceUserSettings.MinTileOverlap;
            }
        }


        public int CameraAOIWidth => GetProperty(ref _cameraAOIWidth);

        public int CameraAOIHeight => GetProperty(ref _cameraAOIHeight);

        public double? CameraVoxelXYSize => GetProperty(ref _cameraVoxelXYSize);



        public double? CurrentPositionX
        {
            get => GetProperty(ref _currentPositionX);
            private set => SetProperty(ref _currentPositionX, value);
        }

        public double? CurrentPositionY
        {
            get => GetProperty(ref _currentPositionY);
            private set => SetProperty(ref _currentPositionY, value);
        }

        public double? CurrentPositionZ
        {
            get => GetProperty(ref _currentPositionZ);
            private set => SetProperty(ref _currentPositionZ, value);
        }

        public double? CurrentSpeedX
        {
            get => GetProperty(ref _currentSpeedX);
            private set => SetProperty(ref _currentSpeedX, value);
        }

        public double? CurrentSpeedY
        {
            get => GetProperty(ref _currentSpeedY);
            private set => SetProperty(ref _currentSpeedY, value);
        }

        public double? CurrentSpeedZ
        {
            get => GetProperty(ref _currentSpeedZ);
            private set => SetProperty(ref _currentSpeedZ, value);
        }

        public string? CurrentPosition
        {
            get => GetProperty(ref _currentPosition);
            private set => SetProperty(ref _currentPosition, value);
        }

        public string? CurrentZStack
        {
            get => GetProperty(ref _currentZStack);
            private set => SetProperty(ref _currentZStack, value);
        }

        public int? CurrentPlane
        {
            get => GetProperty(ref _currentPlane);
            private set => SetProperty(ref _currentPlane, value);
        }


        #endregion
        #region Initialization

        /// <summary>
        /// Loads component, objective, device user, position and Z-stack settings in that order,
        /// and returns a prefixed message at the first failure. A failure part way leaves the
        /// earlier settings loaded.
        /// </summary>
        public override string? Initialize(string name, MicroscopeAppServices services)
        {
            string? error = base.Initialize(name, services);
            if (error != null)
                return error;

            // Loading all settings

            error = services.SettingsManager.LoadComponentSettings(name, out _deviceSettings);
            if (error != null)
                return $"Settings are not valid. {error}";
                        
            error = services.SettingsManager.LoadObjectiveSettings(name, out _deviceObjectiveSettings, false);
            if (error != null)
                return $"Objective settings are not valid. {error}";

            error = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName, out _pendingDeviceUserSettings, false);
            if (error != null)
                return $"User settings are not valid. {error}";

            // The freshly loaded instance replaces the active reference. Until this line,
            // _activeDeviceUserSettings is still null.
            _pendingDeviceUserSettings.SetOwner(this);
            _activeDeviceUserSettings = _pendingDeviceUserSettings;

            // Loads into the existing pending list objects, which the active fields already alias
            // from the constructor.
            error = services.SettingsManager.LoadUserSettingsList(name, PositionSettingsName, _pendingPositionUserSettings, false, false);
            if (error != null) 
                return $"Position settings are not valid. {error}";

            error = services.SettingsManager.LoadUserSettingsList(name, ZStackSettingsName, _pendingZStackUserSettings, false, false);
            if (error != null)
                return $"Z-Stack settings are not valid. {error}";

            return null;
        }


        /// <summary>
        /// Copies the active items to an immutable list under the device lock, so callers get a
        /// snapshot that later freezes or edits do not change.
        /// </summary>
        public IImmutableList<PositionUserSettings> GetActivePositions()
        {
            lock (ObjectLock)
            {
                return _activePositionUserSettings.GetItems().ToArray().ToImmutableList();
            }
        }

        public IImmutableList<ZStackUserSettings> GetActiveZStacks()
        {
            lock (ObjectLock)
            {
                return _activeZStackUserSettings.GetItems().ToArray().ToImmutableList();
            }
        }

        /// <summary>
        /// Writes only the pending settings. The value reaches the active copy at the next freeze,
        /// or at once when unfrozen because both are the same object.
        /// </summary>
        public void SetMinTileOverlap(double minTileOverlap)
        {
            lock (_pendingDeviceUserSettings!.ObjectLock)
                _pendingDeviceUserSettings.MinTileOverlap = minTileOverlap;
        }


        public void UpdateCameraInfo(int aoiWidth, int aoiHeight, double? voxelXYSize)
        {
            SetProperty(ref _cameraAOIWidth, aoiWidth);
            SetProperty(ref _cameraAOIHeight, aoiHeight);
            SetProperty(ref _cameraVoxelXYSize, voxelXYSize);
        }

        /// <summary>
        /// Persists the active copies, which are the frozen values when frozen, under the device
        /// lock. Stops at and returns the first save error.
        /// </summary>
        public override string? SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                string? error = Services.SettingsManager.SaveSettings<StageXYZDeviceUserSettings>(directory, Name, DeviceUserSettingsName, _activeDeviceUserSettings!, false);
                if (error != null)
                    return error;

                error = Services.SettingsManager.SaveSettings(directory, Name, PositionSettingsName, _activePositionUserSettings, false);
                if (error != null)
                    return error;

                error = Services.SettingsManager.SaveSettings(directory, Name, ZStackSettingsName, _activeZStackUserSettings, false);
                if (error != null)
                    return error;
            }
            return null;
        }

        /// <summary>
        /// Snapshots the pending settings as clones, so edits made afterwards through the pending
        /// lists do not affect moves or saves until UnfreezeUserSettings.
        /// </summary>
        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = (StageXYZDeviceUserSettings)_pendingDeviceUserSettings!.Clone();
                _activePositionUserSettings = (UserSettingsList<PositionUserSettings>)_pendingPositionUserSettings.Clone();
                _activeZStackUserSettings = (UserSettingsList<ZStackUserSettings>)_pendingZStackUserSettings.Clone();
            }
        }
        
        /// <summary>
        /// Points the active fields back at the pending instances and discards the clones, so
        /// pending edits take effect immediately again.
        /// </summary>
        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = _pendingDeviceUserSettings;
                _activePositionUserSettings = _pendingPositionUserSettings;
                _activeZStackUserSettings = _pendingZStackUserSettings;
            }
        }


        #endregion
        #region Position List Management

        /// <summary>
        /// Reads the stage coordinates and decides whether the stage is still at a named position.
        /// A one-shot StageAtPosition hint takes priority and resets the move offsets; otherwise
        /// the previously reported position is re-checked. Only the XY match (Item1) decides the
        /// result: if XY falls within 20 µm, the position, stack and plane are kept; otherwise all
        /// three are cleared.
        /// </summary>
        protected override string? Update()
        {
            string? error = Driver.GetPosition(out double x, out double y, out double z);
            if (error != null)
            {
                // A failed read wipes every cached coordinate and name, so stale values are not
                // reported as current.
                ClearXYZStageStatus();
                return error;
            }

            CurrentPositionX = x;
            CurrentPositionY = y;
            CurrentPositionZ = z;


            string? stagePosSetting = null;
            string? stageZStackSetting = null;
            int? stagePlane = null;
            lock (ObjectLock)
            {
                if (_stageAtPosition != null)
                {
                    if (_stageAtPosition != null)
                    {
                        stagePosSetting = _stageAtPosition;
                        stageZStackSetting = _stageAtZStack;
                        stagePlane = _stageAtPlane;

                        _stageAtPosition = null;
                        _stageAtZStack = null;
                        _stageAtPlane = null;
                    }

                    // Offsets are reset whenever a hint is consumed, so the hint is compared
                    // against the plain stored coordinates.
                    _moveOffsetX = 0;
                    _moveOffsetY = 0;
                }
                else  //Without StageAtPosition order, assume current position is previous position
                {
                    // With no hint and no current position, nothing is compared, and
                    // CurrentPosition stays null.
                    if (CurrentPosition != null)
                    {
                        stagePosSetting = CurrentPosition;
                        stageZStackSetting = CurrentZStack;
                        stagePlane = CurrentPlane;
                    }
                }
            }

            if (stagePosSetting != null)
            {
                Tuple<bool, bool> res = CoordinatesAtPositionZStack(x, y, z, stagePosSetting, stageZStackSetting, stagePlane);

                if (res.Item1)
                    CurrentPosition = stagePosSetting;
                else
                    CurrentPosition = null;

                if (res.Item1)
                {
                    CurrentZStack = stageZStackSetting;
                    CurrentPlane = stagePlane;
                }
                else
                {
                    CurrentZStack = null;
                    CurrentPlane = null;
                }
            }

            return null;

        }

        /// <summary>
        /// Returns a pair (XY matches, Z matches) for measured x, y, z against a stored position.
        /// The position is shifted by the current move offsets, and for a stack the target Z is
        /// that of the given plane. An unknown position name yields (false, false). The Z match is
        /// only true when a stack name was given.
        /// </summary>
        private Tuple<bool, bool> CoordinatesAtPositionZStack(double x, double y, double z, string positionName, string? zStackName, int? plane)
        {
            if (positionName == null)
                throw new ArgumentException("Argument positionName cannot be null.");

            if (zStackName != null && plane == null)
                throw new ArgumentException("Argument plane cannot be null if zStack is not null.");

            double posX, posY, posZ;
            lock (ObjectLock)
            {
                PositionUserSettings? position = _activePositionUserSettings.GetItem(positionName);
                if (position == null)
                    return new Tuple<bool, bool>(false, false);

                ZStackUserSettings? zStack = null;
                if (zStackName != null)
                    zStack = _activeZStackUserSettings.GetItem(zStackName);

                posX = position.PositionX;
                posY = position.PositionY;

                if (zStack != null)
                {
                    int planeCount = GetPositionPlaneCount(position, zStack);
                    // Planes are centred on the position's Z. For example, with 5 planes, Step 2
                    // and direction 1: plane 1 gives Z+4, plane 3 gives Z, and plane 5 gives Z-4.
                    // A missing stack name leaves the plain stored Z.
                    posZ = position.PositionZ + ZStackDirection * ((((planeCount - 1) * zStack.Step) / 2.0) - ((plane!.Value - 1) * zStack.Step));
                }
                else
                    posZ = position.PositionZ;
            }

            // Z offset is zero here because only the XY move offsets are kept between moves.
            ComputePositionWithOffset(ref posX, ref posY, ref posZ, _moveOffsetX, _moveOffsetY, 0.0);

            bool sameXY = Math.Abs(x - posX) <= PositionXYMaxDistance && Math.Abs(y - posY) <= PositionXYMaxDistance;
            bool sameZ = zStackName != null && Math.Abs(z - posZ) <= PositionZMaxDistance;

            return Tuple.Create(sameXY, sameZ);
        }

        /// <summary>
        /// Records which position the stage has been brought to by other means. The next Update
        /// validates it against the measured coordinates before reporting it.
        /// </summary>
        public void StageAtPosition(string position, string? zStack = null, int? plane = null)
        {
            lock (ObjectLock)
            {
                _stageAtPosition = position;
                _stageAtZStack = zStack;
                _stageAtPlane = plane;
            }
        }

        /// <summary>
        /// Clears the reported position, stack and plane, but leaves the coordinates and any
        /// pending StageAtPosition hint in place.
        /// </summary>
        public void ForgetCurrentPosition()
        {
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;
        }



        /// <summary>
        /// Linear scan of the pending positions by planar XY distance, ignoring Z. With an empty
        /// list it returns null and sets distance to positive infinity. On equal distances the
        /// first item found wins, because the comparison is strict.
        /// </summary>
        public string? GetClosestPosition(double x, double y, out double distance)
        {
            string? position = null;
            distance = 0.0;

            double dmin = double.PositiveInfinity;
            foreach (PositionUserSettings pos in _pendingPositionUserSettings.GetItems())
            {
                double dn = Math.Sqrt(Math.Pow(pos.PositionX - x, 2.0) + Math.Pow(pos.PositionY - y, 2.0));
                if (dn < dmin)
                {
                    dmin = dn;
                    position = pos.Name;
                }
            }

            distance = dmin;

            return position;
        }

        /// <summary>
        /// Looks up a pending position by name and returns its coordinates minus the offset, or an
        /// error message with all outputs left at zero.
        /// </summary>
        public string? ComputePositionWithOffset(string positionName, double offsetX, double offsetY, double offsetZ, out double x, out double y, out double z)
        {
            x = 0.0;
            y = 0.0;
            z = 0.0;

            if (positionName == null)
                return "Position name must be specified.";
            
            PositionUserSettings? position = _pendingPositionUserSettings.GetItem(positionName!);
            if (position == null)
                return $"Position '{positionName}' does not exist.";

            lock (position.ObjectLock)
            {
                x = position.PositionX;
                y = position.PositionY;
                z = position.PositionZ;
            }
            ComputePositionWithOffset(ref x, ref y, ref z, offsetX, offsetY, offsetZ);

            return null;
        }

        /// <summary>
        /// Subtracts the offset from the point. Z is scaled by ZStackDirection, so a positive
        /// offsetZ moves against the stack direction.
        /// </summary>
        public void ComputePositionWithOffset(ref double x, ref double y, ref double z, double offsetX, double offsetY, double offsetZ)
        {
            x -= offsetX;
            y -= offsetY;
            z -= ZStackDirection * offsetZ;
        }

        /// <summary>
        /// Inverse of ComputePositionWithOffset when ZStackDirection is 1 or -1. For example,
        /// x1=100 and x2=90 give offsetX=10, and 100-10 gives back 90.
        /// </summary>
        public void ComputeOffsetBetweenPositions(double x1, double y1, double z1, double x2, double y2, double z2, out double offsetX, out double offsetY, out double offsetZ)
        {
            offsetX = x1 - x2;
            offsetY = y1 - y2;
            offsetZ = (z1 - z2) * ZStackDirection;
        }

        /// <summary>
        /// Appends a new pending position and overwrites its coordinates with the given values
        /// rounded to 0.1 µm, for example 12.34 becomes 12.3.
        /// </summary>
        public void AddNewPosition(double x, double y, double z)
        {
            PositionUserSettings posSetting = _pendingPositionUserSettings.AddNewItem(null);
            lock (posSetting.ObjectLock)
            {
                posSetting.PositionX = Math.Round(x, 1);
                posSetting.PositionY = Math.Round(y, 1);
                posSetting.PositionZ = Math.Round(z, 1);
            }
        }

        /// <summary>
        /// Silently ignores a null or unknown name. Coordinates are rounded to 0.1 µm, as in
        /// AddNewPosition.
        /// </summary>
        public void UpdatePosition(string positionName, double x, double y, double z)
        {
            if (positionName == null)
                return;

            PositionUserSettings? pos = _pendingPositionUserSettings.GetItem(positionName);
            if (pos == null)
                return;

            lock (pos.ObjectLock)
            {
                pos.PositionX = Math.Round(x, 1);
                pos.PositionY = Math.Round(y, 1);
                pos.PositionZ = Math.Round(z, 1);
            }
        }

        /// <summary>
        /// Name-based wrapper over the pending lists. It checks position then stack, returns the
        /// first missing-item message with planeCount at 0, and otherwise delegates to the overload
        /// below.
        /// </summary>
        public string? GetPositionPlaneCount(string positionName, string? zStackName, out int planeCount)
        {
            planeCount = 0;

            if (positionName == null)
                return "Position name must be specified.";

            PositionUserSettings? position = _pendingPositionUserSettings.GetItem(positionName);
            if (position == null)
                return $"Position '{positionName}' does not exist.";

            if (zStackName == null)
                return "Z-Stack name must be specified.";

            ZStackUserSettings? zStack = _pendingZStackUserSettings.GetItem(zStackName);
            if (zStack == null)
                return $"Z-Stack '{zStackName}' does not exist.";

            lock (ObjectLock)
            {
                planeCount = GetPositionPlaneCount(position, zStack);
                return null;
            }
        }

        /// <summary>
        /// Uses the stack's fixed Planes unless PlanesFromPosition is set and the position has a
        /// RangeZ. In that case the count is RangeZ/Step rounded up, for example RangeZ 10 with
        /// Step 3 gives 4.
        /// </summary>
        public int GetPositionPlaneCount(PositionUserSettings position, ZStackUserSettings zStack)
        {
            if (!zStack.PlanesFromPosition)
                return zStack.Planes;
            else
            {
                if (position.RangeZ == null)
                    return zStack.Planes;

                return (int)Math.Ceiling(position.RangeZ.Value / zStack.Step);
            }
        }

        /// <summary>
        /// Inclusive range check against the objective's limits, where index 0 is the lower bound
        /// and index 1 the upper; it returns null when in range. The Y and Z variants below follow
        /// the same pattern.
        /// </summary>
        public string? ValidatePositionX(double x)
        {
            if (x < (_deviceObjectiveSettings!.PositionXLimit[0]) ||
                x > (_deviceObjectiveSettings!.PositionXLimit[1]))
            {
                return $"Position X is out of range " +
                $"({_deviceObjectiveSettings!.PositionXLimit[0]}µm to {_deviceObjectiveSettings!.PositionXLimit[1]}µm).";
            }
            else
                return null;
        }

        public string? ValidatePositionY(double y)
        {
            if (y < (_deviceObjectiveSettings!.PositionYLimit[0]) ||
                y > (_deviceObjectiveSettings!.PositionYLimit[1]))
            {
                return $"Position Y is out of range " +
                $"({_deviceObjectiveSettings!.PositionYLimit[0]}µm to {_deviceObjectiveSettings!.PositionYLimit[1]}µm).";
            }
            else
                return null;
        }

        public string? ValidatePositionZ(double z)
        {
            if (z < (_deviceObjectiveSettings!.PositionZLimit[0]) ||
                z > (_deviceObjectiveSettings!.PositionZLimit[1]))
            {
                return $"Position Z is out of range " +
                $"({_deviceObjectiveSettings!.PositionZLimit[0]}µm to {_deviceObjectiveSettings!.PositionZLimit[1]}µm).";
            }
            else
                return null;
        }



        /// <summary>
        /// Resets all stage state to unknown and zeroes the move offsets. Every driver failure path
        /// and both connect and disconnect call this.
        /// </summary>
        private void ClearXYZStageStatus()
        {
            CurrentPositionX = null;
            CurrentPositionY = null;
            CurrentPositionZ = null;
            CurrentSpeedX = null;
            CurrentSpeedY = null;
            CurrentSpeedZ = null;
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;
            _moveOffsetX = 0;
            _moveOffsetY = 0;
        }

        /// <summary>
        /// Given to the position list as its item callback. It copies the current stage coordinates
        /// into the setting, and leaves it unchanged if any axis is unknown.
        /// </summary>
        private void InitializePositionSettings(PositionUserSettings positionSetting)
        {
            double? x = CurrentPositionX;
            double? y = CurrentPositionY;
            double? z = CurrentPositionZ;
            if (x == null || y == null || z == null)
                return;

            lock (positionSetting.ObjectLock)
            {
                positionSetting.PositionX = x.Value;
                positionSetting.PositionY = y.Value;
                positionSetting.PositionZ = z.Value;
            }
        }
       
        #endregion Position List Management

        #region Tasks

        /// <summary>
        /// Clears the old state before connecting, so a failed connect leaves nothing stale. After
        /// the limits, Update reads the real coordinates. The speeds are reported as 0.0 only when
        /// every earlier step succeeded.
        /// </summary>
        protected override string? ConnectTask()
        {
            ClearXYZStageStatus();

            string? error = base.ConnectTask();
            if (error != null)
                return error;

            // The objective's limits are sent after each connect, since drivers may drop them on disconnect.
            error = Driver.SetLimitX(_deviceObjectiveSettings!.PositionXLimit[0], _deviceObjectiveSettings.PositionXLimit[1])
                    ?? Driver.SetLimitY(_deviceObjectiveSettings.PositionYLimit[0], _deviceObjectiveSettings.PositionYLimit[1])
                    ?? Driver.SetLimitZ(_deviceObjectiveSettings.PositionZLimit[0], _deviceObjectiveSettings.PositionZLimit[1]);
            if (error != null)
                return error;

            error = Update();
            if (error != null)
                return error;

            CurrentSpeedX = 0.0;
            CurrentSpeedY = 0.0;
            CurrentSpeedZ = 0.0;

            return null;
        }

        /// <summary>
        /// State is cleared before the base disconnect, so it is unknown even if the disconnect
        /// returns an error.
        /// </summary>
        protected override string? DisconnectTask()
        {
            ClearXYZStageStatus();
            return base.DisconnectTask();
        }

        /// <summary>
        /// Move runs MoveTask through InvokeTask. BeginMove below differs only by using
        /// BeginInvokeTask.
        /// </summary>
        public DeviceTaskResult Move(string position, string? zStack = null, int? plane = null, Vector3D? offset = null)
        {
            return InvokeTask(() => MoveTask(position, zStack, plane, offset), nameof(Move));
        }

        public DeviceTaskResult BeginMove(string position, string? zStack = null, int? plane = null, Vector3D? offset = null)
        {
            return BeginInvokeTask(() => MoveTask(position, zStack, plane, offset), nameof(Move));
        }

        /// <summary>
        /// Maps "top" to a plane index. When ZStackDirection is 1 that is the last plane, whose
        /// count is read from the pending lists; otherwise it is plane 1. BeginMoveBottom does the
        /// reverse. The stack lookup here only checks that the stack exists.
        /// </summary>
        public DeviceTaskResult BeginMoveTop(string position, string zStack)
        {
            ZStackUserSettings? zs;
            lock (ObjectLock)
            {
                zs = _activeZStackUserSettings.GetItem(zStack);
            }

            if (zs == null)
                return new DeviceTaskResult("Z-Stack setting '" + zStack + "' does not exit.");

            if (ZStackDirection == 1)
            {
                //Stack direction is to bottom: get planeCont and call Move() with that plane
                string? error = GetPositionPlaneCount(position, zStack, out int planeCont);
                if (error != null)
                    return new DeviceTaskResult(error);

                return BeginInvokeTask(() => MoveTask(position, zStack, planeCont), "MoveTop");
            }
            else
            {
                //Stack direction is to top: send plane=1
                return BeginInvokeTask(() => MoveTask(position, zStack, 1), "MoveTop");
            }                
        }
        
        public DeviceTaskResult BeginMoveBottom(string position, string zStack)
        {
            ZStackUserSettings? zs = _activeZStackUserSettings.GetItem(zStack);
            if (zs == null)
                return new DeviceTaskResult("Z-Stack setting '" + zStack + "' does not exit.");

            if (ZStackDirection == 1)
            {
                return BeginInvokeTask(() => MoveTask(position, zStack, 1), "MoveBottom");
            }
            else
            {
                string? error = GetPositionPlaneCount(position, zStack, out int planeCont);
                if (error != null)
                    return new DeviceTaskResult(error);

                return BeginInvokeTask(() => MoveTask(position, zStack, planeCont), "MoveBottom");
            }
        }

        /// <summary>
        /// Moves to a named active position, optionally to one plane of a stack and shifted by an
        /// offset. It checks arrival within 0.2 µm per axis and retries the move once on a miss. On
        /// success it reports the commanded target, not the measured one, as the current state.
        /// </summary>
        private string? MoveTask(string position, string? zStack, int? plane, Vector3D? offset = null)
        {
            if (zStack != null && plane == null)
                return "Plane is not specified.";

            double x, y, z;
            lock (ObjectLock)
            {
                PositionUserSettings? pos = _activePositionUserSettings.GetItem(position);
                if (pos == null)
                    return "Position setting '" + position + "' does not exit.";

                x = pos.PositionX;
                y = pos.PositionY;

                if (zStack != null)
                {
                    ZStackUserSettings? zs = _activeZStackUserSettings.GetItem(zStack);
                    if (zs == null)
                        return "Z-Stack setting '" + zStack + "' does not exit.";

                    int planeCount = GetPositionPlaneCount(pos, zs);

                    // Plane range is 1 to planeCount inclusive, with counts derived as in
                    // GetPositionPlaneCount.
                    if (plane < 1)
                        return "Z-Stack plane must be larger than zero.";

                    if (plane > planeCount)
                        return $"Cannot move to plane {plane}. Z-Stack '{zStack}' contains only {planeCount} planes.";

                    z = pos.PositionZ + ZStackDirection * ((((planeCount - 1) * zs.Step) / 2.0) - ((plane!.Value - 1) * zs.Step));
                }
                else
                    z = pos.PositionZ;
            }

            if (offset != null)
            {
                ComputePositionWithOffset(ref x, ref y, ref z, offset.Value.X, offset.Value.Y, offset.Value.Z);
                // The XY offset is remembered so that later Update calls can still match the stage
                // to this named position. Any Z offset is applied to the target but not
                // remembered.
                _moveOffsetX = offset.Value.X;
                _moveOffsetY = offset.Value.Y;
            }
            else
            {
                _moveOffsetX = 0.0;
                _moveOffsetY = 0.0;
            }

            // Any error from the move, the verification read or the retry reaches the shared error
            // path below.
            string? error = Driver.Move(x, y, z, DefaultMoveOrder);
            if (error == null)
            {
                //Check if stage realy reached destination
                error = Driver.GetPosition(out double newX, out double newY, out double newZ);
                if (error == null)
                {
                    if (Math.Abs(x - newX) > PositionMoveMaxDistance ||
                        Math.Abs(y - newY) > PositionMoveMaxDistance ||
                        Math.Abs(z - newZ) > PositionMoveMaxDistance)
                    {
                        Services.LogManager.Warn($"Stage did not reach desired position {x}um, {y}um, {z}um. " +
                            $"Current stage position is {newX}um, {newY}um, {newZ}um. Starting movement again.");
                        error = Driver.Move(x, y, z, DefaultMoveOrder);
                    }
                }
            }

            if (error != null)
            {
                ClearXYZStageStatus();
                return error;
            }


            CurrentPositionX = x;
            CurrentPositionY = y;
            CurrentPositionZ = z;
            CurrentPosition = position;
            CurrentZStack = zStack;
            // Plane is only reported together with a stack; a plane passed without a stack is
            // dropped.
            CurrentPlane = zStack == null ? null : plane;
            return null;
        }






        public DeviceTaskResult MoveZ(string position, string zStack, int plane)
        {
            return InvokeTask(() => MoveZTask(position, zStack, plane), nameof(MoveZ));
        }

        /// <summary>
        /// Changes only Z, to the given plane of the stack for a named position. X, Y, the speeds
        /// and the move offsets are left as they were, while the position, stack and plane are
        /// overwritten.
        /// </summary>
        private string? MoveZTask(string position, string zStack, int plane)
        {
            double z;
            lock (ObjectLock)
            {
                PositionUserSettings? pos = _activePositionUserSettings.GetItem(position);
                if (pos == null)
                    return "Position setting '" + position + "' does not exit.";

                ZStackUserSettings? zs = _activeZStackUserSettings.GetItem(zStack);
                if (zs == null)
                    return "Z-Stack setting '" + zStack + "' does not exit.";

                int planeCount = GetPositionPlaneCount(pos, zs);

                if (plane < 1)
                    return "Z-Stack plane must be larger than zero.";

                if (plane > planeCount)
                    return $"Cannot move to plane {plane}. Z-Stack '{zStack}' contains only {planeCount} planes.";

                z = pos.PositionZ + ZStackDirection * ((((planeCount - 1) * zs.Step) / 2.0) - ((plane - 1) * zs.Step));
            }

            string? error = Driver.MoveZ(z);
            if (error != null)
            {
                ClearXYZStageStatus();
                return error;
            }

            CurrentPositionZ = z;
            CurrentPosition = position;
            CurrentZStack = zStack;
            CurrentPlane = plane;
            return null;
        }


        /// <summary>
        /// Load, imaging and block-exchange moves go to fixed coordinates from component settings
        /// through MoveToTask. Imaging can switch from BigMoveSafeSpeed to BigMoveMaxSpeed with the
        /// fast flag.
        /// </summary>
        public DeviceTaskResult BeginMoveLoad()
        {
            return BeginInvokeTask(() => MoveToTask(_deviceSettings!.LoadPosition,
                                                    _deviceSettings!.LoadPositionMoveOrder,
                                                    BigMoveSafeSpeed), 
                                   "MoveLoad");
        }

        public DeviceTaskResult MoveImaging(bool fast = false)
        {
            return InvokeTask(() => MoveToTask(_deviceSettings!.ImagingPosition, 
                                               _deviceSettings!.ImagingPositionMoveOrder, 
                                               fast ? BigMoveMaxSpeed : BigMoveSafeSpeed), 
                              nameof(MoveImaging));
        }

        public DeviceTaskResult BeginMoveImaging()
        {
            return BeginInvokeTask(() => MoveToTask(_deviceSettings!.ImagingPosition,
                                                    _deviceSettings!.ImagingPositionMoveOrder,
                                                    BigMoveSafeSpeed),
                                   nameof(MoveImaging));
        }

        public DeviceTaskResult MoveBlockExchange()
        {
            return InvokeTask(() => MoveToTask(_deviceSettings!.BlockExchangePosition,
                                               BlockExchangeMoveOrder,
                                               BigMoveMaxSpeed), nameof(MoveBlockExchange));
        }



        /// <summary>
        /// Moves to raw coordinates with a caller-chosen axis order. BeginMoveTo always uses
        /// DefaultMoveOrder.
        /// </summary>
        public DeviceTaskResult MoveTo(Vector3D coords, string moveOrder = DefaultMoveOrder)
            {
                return InvokeTask(() => MoveToTask(coords, moveOrder), nameof(MoveTo));
        }

        public DeviceTaskResult BeginMoveTo(Vector3D coords)
        {
            return BeginInvokeTask(() => MoveToTask(coords, DefaultMoveOrder), nameof(MoveTo));
        }

        /// <summary>
        /// Moves to absolute coordinates, optionally at a temporary speed. It captures the known
        /// per-axis speeds, tries each speed setting in turn until one fails, moves, then re-sends
        /// each previously known speed. Axes with an unknown previous speed are not restored.
        /// Afterwards no named position is reported, because raw coordinates are not tied to one.
        /// </summary>
        private string? MoveToTask(Vector3D coords, string moveOrder = DefaultMoveOrder, int? speed = null)
        {
            _moveOffsetX = 0.0; //Don't use moveOffset when using MoveTo commands!
            _moveOffsetY = 0.0; //Don't use moveOffset when using MoveTo commands!

            //Get current speeds
            double? prevSpeedX = CurrentSpeedX;
            double? prevSpeedY = CurrentSpeedY;
            double? prevSpeedZ = CurrentSpeedZ;
            string? error = null;

            if (speed != null)
            {
                if (error == null)
                    error = Driver.SetSpeedX(speed.Value);
                if (error != null)
                    CurrentSpeedX = speed;

                if (error == null)
                    error = Driver.SetSpeedY(speed.Value);
                if (error != null)
                    CurrentSpeedY = speed;

                if (error == null)
                    error = Driver.SetSpeedZ(speed.Value);
                if (error != null)
                    CurrentSpeedZ = speed;
            }

            // The move and each restore step run only while no earlier step has failed, so the
            // first error is what gets returned.
            if (error == null)
                error = Driver.Move(coords.X, coords.Y, coords.Z, moveOrder);

            //Restore speeds
            if (prevSpeedX != null && error == null)
                error = Driver.SetSpeedX(prevSpeedX.Value);
            if (prevSpeedY != null && error == null)
                error = Driver.SetSpeedY(prevSpeedY.Value);
            if (prevSpeedZ != null && error == null)
                error = Driver.SetSpeedZ(prevSpeedZ.Value);

            if (error != null)
            {
                ClearXYZStageStatus();
                return error;
            }

            CurrentPositionX = coords.X;
            CurrentPositionY = coords.Y;
            CurrentPositionZ = coords.Z;
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;
            return null;
        }

        /// <summary>
        /// Each SetSpeed pair sends one axis speed to the driver. On success it records the value;
        /// on failure it clears all stage status.
        /// </summary>
        public DeviceTaskResult SetSpeedX(double speed)
        {
            return InvokeTask(() => SetSpeedXTask(speed), nameof(SetSpeedX));
        }

        private string? SetSpeedXTask(double speed)
        {
            string? error = Driver.SetSpeedX(speed);
            if (error != null)
            {
                ClearXYZStageStatus();
                return error;
            }

            CurrentSpeedX = speed;
            return error;
        }

        public DeviceTaskResult SetSpeedY(double speed)
        {
            return InvokeTask(() => SetSpeedYTask(speed), nameof(SetSpeedY));
        }

        private string? SetSpeedYTask(double speed)
        {
            string? error = Driver.SetSpeedY(speed);
            if (error != null)
            {
                ClearXYZStageStatus();
                return error;
            }

            CurrentSpeedY = speed;
            return error;
        }

        public DeviceTaskResult SetSpeedZ(double speed)
        {
            return InvokeTask(() => SetSpeedZTask(speed), nameof(SetSpeedZ));
        }

        private string? SetSpeedZTask(double speed)
        {
            string? error = Driver.SetSpeedZ(speed);
            if (error != null)
            {
                ClearXYZStageStatus();
                return error;
            }

            CurrentSpeedZ = speed;
            return error;
        }

        #endregion
    }
}
