/*
 * Turns named illumination and exposure user settings into acquisition and photomanipulation
 * command sequences and sends them to the acquisition controller driver. It combines those
 * settings with live state read from two illumination modules, the camera, the objective block and
 * the photomanipulation component. Settings are kept as a pending list plus an active list that
 * can be frozen into a snapshot, and the scanner voltages last sent are carried from one command
 * sequence to the next. Stopwatches per camera output channel hold back a new exposure until the
 * camera readout time has passed. Initialize and LoadDependencies must both run before Acquire or
 * Photomanipulate, and LegacyModeEnabled switches each request to the older parameter-object path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading;
using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Devices.Models;
using AcquisitionController.Services.Devices.Models.Commands;
using AcquisitionController.Services.Devices.Services;
using AcquisitionController.Services.Devices.Utilities;
using AcquisitionController.Services.Drivers;
using Camera.Services.Devices;
using IlluminationModule.Services.Devices;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using ObjectiveBlock;
using Photomanipulation;
using Photomanipulation.Models;
using Photomanipulation.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;

namespace AcquisitionController.Services.Devices
{
    /// <summary>
    /// Device wrapper whose public Acquire and Photomanipulate calls queue tasks through the base
    /// class and drive whichever driver type the base class binds from DriversType.
    /// </summary>
    public class AcquisitionControllerDevice : BaseDevice<IAcquisitionControllerDriver>
    {
        /// <summary>
        /// Settings names under which the illumination and exposure lists are loaded in Initialize
        /// and saved in SaveUserSettings; the two must match for saved lists to load back.
        /// </summary>
        private const string IlluminationSettingsName = "IlluminationSettings";
        private const string ExposureSettingsName = "ExposureSettings";

        // Margin in micrometers added to the scan range computed from the field of view,
        // so that floating point values do not need to match exactly.
        private const int FOVRangeMargin = 10;

        // Beam angle in radians (30 degrees).
        private const double BeamAngle = Math.PI / 6;
        /// <summary>
        /// Evaluates to 0.5 + 0.866, about 1.366; a field of view of 500 um gives a full-FOV scan
        /// range of 500 * 1.366 + 10, about 693 um.
        /// </summary>
        private static readonly double FOVFactor = Math.Sin(BeamAngle) + Math.Cos(BeamAngle);

        /// <summary>
        /// Loaded in Initialize and never replaced afterwards; supplies camera output channels,
        /// readout time, illumination names and scanner constants.
        /// </summary>
        private AcquisitionControllerComponentSettings _deviceSettings;
        /// <summary>
        /// Holds the tilt factors; replaced as a whole by SetTiltFactors through record copies, and
        /// written to disk only by SaveTiltFactors.
        /// </summary>
        private AcquisitionControllerDeviceObjectiveSettings _objectiveSettings;
        /// <summary>
        /// Points to the pending list while unfrozen, or to a cloned snapshot after
        /// FreezeUserSettings; every acquisition reads from this list, not from the pending one.
        /// </summary>
        private UserSettingsList<IlluminationUserSettings> _activeIlluminationSettings;
        /// <summary>
        /// The editable list exposed through IlluminationSettings; it is filled in place by
        /// Initialize, so the reference itself never changes.
        /// </summary>
        private readonly UserSettingsList<IlluminationUserSettings> _pendingIlluminationSettings;
        /// <summary>
        /// Same pending/active scheme as the illumination lists, applied to exposure settings.
        /// </summary>
        private UserSettingsList<ExposureUserSettings> _activeExposureSettings;
        private readonly UserSettingsList<ExposureUserSettings> _pendingExposureSettings;

        // External dependencies.
        private IlluminationModuleDevice _illuminationModuleDevice1;
        /// <summary>
        /// Illumination module 1 feeds the parameters flagged true in AcquireTask, module 2 those
        /// flagged false; both are read on every acquisition and are null until LoadDependencies
        /// runs.
        /// </summary>
        private IlluminationModuleDevice _illuminationModuleDevice2;
        /// <summary>
        /// Its ObjectLock is taken while photomanipulation offsets are read, so the base offsets
        /// and the X/Y offsets come from one consistent state.
        /// </summary>
        private PhotomanipulationComponent _photomanipulationComponent;
        /// <summary>
        /// Only its FieldOfView is used, to derive the scan range when the full-FOV option is
        /// active.
        /// </summary>
        private CameraDevice _cameraDevice;
        /// <summary>
        /// Source of illumination magnification, detection magnification and refractive index; a
        /// null in any value this path needs fails the request with an error.
        /// </summary>
        private ObjectiveBlockComponent _objectiveBlockComponent;

        /// <summary>
        /// One stopwatch per camera digital output channel, keyed by the byte channel number and
        /// restarted after each exposure; if both settings use the same channel, the second
        /// initializer entry replaces the first and one stopwatch is shared.
        /// </summary>
        private IImmutableDictionary<byte, Stopwatch> _cameraLastActivationTime;
        /// <summary>
        /// Voltages of the four scanners as last accepted by the driver; each command generator
        /// starts from these values and returns the voltages it ends on, and the field is updated
        /// only after the driver succeeds.
        /// </summary>
        private IImmutableList<double> _scannersVoltage = ImmutableList.Create(0.0, 0.0, 0.0, 0.0);

        /// <summary>
        /// The active lists start as the same instances as the pending lists, so until
        /// FreezeUserSettings is called, edits take effect on the next acquisition and
        /// HasPendingChanges stays false.
        /// </summary>
        public AcquisitionControllerDevice()
        {
            _pendingIlluminationSettings = new UserSettingsList<IlluminationUserSettings>("Illumination");
            _pendingIlluminationSettings.SetOwner(this);
            _activeIlluminationSettings = _pendingIlluminationSettings;

            _pendingExposureSettings = new UserSettingsList<ExposureUserSettings>("Exposure");
            _pendingExposureSettings.SetOwner(this);
            _activeExposureSettings = _pendingExposureSettings;
        }

        // Define drivers that are connected to this device.
        protected override IImmutableList<Type> DriversType => [
            typeof(RTC1AcquisitionControllerDriver),
            typeof(SoftwareAcquisitionControllerDriver),
        ];

        // Information about illuminations, defined in settings file.
        public IImmutableList<string> IlluminationNames => _deviceSettings.IlluminNames;
        /// <summary>
        /// Both properties dereference _deviceSettings, so they are only usable after Initialize
        /// has loaded the settings.
        /// </summary>
        public IImmutableDictionary<string, string> IlluminationLabels => _deviceSettings.IlluminLabels;

        /// <summary>
        /// Callers get the pending lists; changes made through them reach acquisitions directly
        /// while unfrozen, but not while a frozen snapshot is active.
        /// </summary>
        public UserSettingsList<IlluminationUserSettings> IlluminationSettings => _pendingIlluminationSettings;
        public UserSettingsList<ExposureUserSettings> ExposureSettings => _pendingExposureSettings;

        // Define commands for this device, in addition to commands in base class.
        public override IImmutableList<Type> CommandsType => base.CommandsType.AddRange([
            typeof(AcquireCommand),
            typeof(GetTiltFactorsCommand),
            typeof(SaveTiltFactorsCommand),
            typeof(SetTiltFactorsCommand),
        ]);

        /// <summary>
        /// True only while frozen and the pending list's ModifiedVersion differs from the
        /// snapshot's; while unfrozen each pair is one object, so both comparisons are equal.
        /// </summary>
        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    if (_pendingIlluminationSettings.ModifiedVersion != _activeIlluminationSettings.ModifiedVersion)
                        return true;
                    if (_pendingExposureSettings.ModifiedVersion != _activeExposureSettings.ModifiedVersion)
                        return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Read when the task runs, not when it is queued; the new path passes it to
        /// GenerateAcquisitionCommands, the legacy path copies it into the parameter object.
        /// </summary>
        public bool PulsedIlluminationEnabled { get; set; }
        /// <summary>
        /// Checked inside each task lambda, so a change applies to tasks already queued but not yet
        /// started.
        /// </summary>
        public bool LegacyModeEnabled { get; set; }

        /// <summary>
        /// The getters take ObjectLock because SetTiltFactors replaces _objectiveSettings under the
        /// same lock.
        /// </summary>
        public double Illumin1TiltFactor
        {
            get
            {
                lock (ObjectLock) { return _objectiveSettings.Illumin1TiltFactor; }
            }
        }

        public double Illumin2TiltFactor
        {
            get
            {
                lock (ObjectLock) { return _objectiveSettings.Illumin2TiltFactor; }
            }
        }

        /// <summary>
        /// Each step returns on the first error and leaves the later steps undone, so a failed
        /// Initialize leaves the stopwatch map null and the later settings unloaded. The two user
        /// settings lists are filled in place, which keeps the aliasing set up in the constructor
        /// intact.
        /// </summary>
        public override string? Initialize(string name, MicroscopeAppServices services)
        {
            string? error;

            error = base.Initialize(name, services);
            if (error != null)
                return error;

            error = services.SettingsManager.LoadComponentSettings(name, out _deviceSettings);
            if (error != null)
                return $"Settings are not valid. {error}";

            error = services.SettingsManager.LoadObjectiveSettings(name, out _objectiveSettings);
            if (error != null)
                return $"Objective settings are not valid. {error}";

            error = services.SettingsManager.LoadUserSettingsList(name, IlluminationSettingsName, _pendingIlluminationSettings);
            if (error != null)
                return $"Illumination settings are not valid. {error}";

            error = services.SettingsManager.LoadUserSettingsList(name, ExposureSettingsName, _pendingExposureSettings);
            if (error != null)
                return $"Exposure settings are not valid. {error}";

            // Stopwatches are started here, so an acquisition that arrives within
            // CameraReadoutTime of initialization still waits out the remainder.
            _cameraLastActivationTime = new Dictionary<byte, Stopwatch>()
            {
                [(byte)_deviceSettings.Camera1DOChannel] = new Stopwatch(),
                [(byte)_deviceSettings.Camera2DOChannel] = new Stopwatch(),
            }.ToImmutableDictionary();

            foreach (var sw in _cameraLastActivationTime.Values)
                sw.Start();

            return null;
        }

        /// <summary>
        /// Plain assignments with no checks; Acquire and Photomanipulate dereference these fields,
        /// so this must run before any task is queued.
        /// </summary>
        public void LoadDependencies(IlluminationModuleDevice illuminationModuleDevice1, IlluminationModuleDevice illuminationModuleDevice2, PhotomanipulationComponent photomanipulationComponent, CameraDevice cameraDevice, ObjectiveBlockComponent objectiveBlockComponent)
        {
            _illuminationModuleDevice1 = illuminationModuleDevice1;
            _illuminationModuleDevice2 = illuminationModuleDevice2;
            _photomanipulationComponent = photomanipulationComponent;
            _cameraDevice = cameraDevice;
            _objectiveBlockComponent = objectiveBlockComponent;
        }

        /// <summary>
        /// A null argument leaves that factor unchanged. Passing 1.2 and null replaces only
        /// Illumin1TiltFactor with 1.2. OnModified is raised even when both arguments are null, and
        /// the result always comes back as null.
        /// </summary>
        public string? SetTiltFactors(double? illumin1TiltFactor, double? illumin2TiltFactor)
        {
            lock (ObjectLock)
            {
                if (illumin1TiltFactor != null)
                    _objectiveSettings = _objectiveSettings with { Illumin1TiltFactor = (double)illumin1TiltFactor };

                if (illumin2TiltFactor != null)
                    _objectiveSettings = _objectiveSettings with { Illumin2TiltFactor = (double)illumin2TiltFactor };

                OnModified();

                return null;
            }
        }

        /// <summary>
        /// Persists whatever factors SetTiltFactors last stored; until this is called, the changes
        /// live only in memory.
        /// </summary>
        public string? SaveTiltFactors()
        {
            lock (ObjectLock)
            {
                var error = Services.SettingsManager.SaveObjectiveSettings(Name, _objectiveSettings);
                return error;
            }
        }

        /// <summary>
        /// For each camera used, if less than CameraReadoutTime has passed since its last
        /// activation, it sleeps for the remainder minus 1 ms and then busy-waits until the time is
        /// reached. Thread.Sleep may overshoot, so sleeping 1 ms short and finishing in a spin
        /// keeps the start close to the limit. With a 20 ms readout and 12 ms elapsed, it sleeps 7
        /// ms and then spins about 1 ms.
        /// </summary>
        private void WaitForCameraReadout(IImmutableSet<byte> usedCameras)
        {
            foreach (var c in usedCameras)
            {
                var sw = _cameraLastActivationTime.GetValueOrDefault(c);
                if (sw.Elapsed.TotalMilliseconds <= _deviceSettings.CameraReadoutTime)
                {
                    var remainingTime = TimeSpan.FromMilliseconds(_deviceSettings.CameraReadoutTime) - sw.Elapsed;
                    remainingTime -= TimeSpan.FromMilliseconds(1.0);
                    // Guards against a zero or negative remainder, since Thread.Sleep rejects
                    // negative spans other than the infinite one.
                    if (remainingTime > TimeSpan.Zero)
                        Thread.Sleep(remainingTime);

                    while (sw.Elapsed.TotalMilliseconds < _deviceSettings.CameraReadoutTime)
                        Thread.SpinWait(FOVRangeMargin);
                }
            }
        }

        /// <summary>
        /// Restarts each used camera's stopwatch so the next WaitForCameraReadout measures from the
        /// end of this exposure.
        /// </summary>
        private void UpdateCameraActivationTime(IImmutableSet<byte> usedCameras)
        {
            foreach (var c in usedCameras)
            {
                var sw = _cameraLastActivationTime.GetValueOrDefault(c);
                sw.Restart();
            }
        }

        /// <summary>
        /// Saves the active lists, which are the frozen snapshot while frozen, so the saved files
        /// match what acquisitions actually used rather than later pending edits.
        /// </summary>
        public override string? SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                string? error;

                error = Services.SettingsManager.SaveSettings(directory, Name, IlluminationSettingsName, _activeIlluminationSettings);
                if (error != null)
                    return error;

                error = Services.SettingsManager.SaveSettings(directory, Name, ExposureSettingsName, _activeExposureSettings);
                if (error != null)
                    return error;
            }

            return null;
        }

        /// <summary>
        /// Clones the pending lists so later edits by the user cannot change settings while
        /// acquisitions run. The clones get this device as owner, as the pending lists did in the
        /// constructor.
        /// </summary>
        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeIlluminationSettings = (UserSettingsList<IlluminationUserSettings>)_pendingIlluminationSettings.Clone();
                _activeIlluminationSettings.SetOwner(this);

                _activeExposureSettings = (UserSettingsList<ExposureUserSettings>)_pendingExposureSettings.Clone();
                _activeExposureSettings.SetOwner(this);
            }
        }

        /// <summary>
        /// Rejoins active to pending by reference and drops the snapshot, so HasPendingChanges
        /// becomes false and later edits apply at once.
        /// </summary>
        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeExposureSettings = _pendingExposureSettings;
                _activeIlluminationSettings = _pendingIlluminationSettings;
            }
        }

        /// <summary>
        /// Queues the work through InvokeTask under the name "Acquire". Each override, when given,
        /// replaces the matching value from the exposure settings for this call only.
        /// </summary>
        public DeviceTaskResult Acquire(string illuminationSettings, string exposureSettings,
            bool camera1, bool camera2, bool? overrideIllumination1 = null, bool? overrideIllumination2 = null,
            int? overrideExposureTime = null, int? overrideScanRange = null, bool? overrideScanFullFOV = null)
        {
            // Which path runs is decided when the task executes, from LegacyModeEnabled at that
            // moment.
            return InvokeTask(
                () =>
                {
                    if (LegacyModeEnabled)
                        return AcquireTaskOld(illuminationSettings, exposureSettings, camera1, camera2, overrideIllumination1, overrideIllumination2, overrideExposureTime, overrideScanRange, overrideScanFullFOV);
                    else
                        return AcquireTask(illuminationSettings, exposureSettings, camera1, camera2, overrideIllumination1, overrideIllumination2, overrideExposureTime, overrideScanRange, overrideScanFullFOV);
                },
                "Acquire");
        }

        /// <summary>
        /// Builds the whole command under ObjectLock from one consistent view of settings and
        /// device state, then validates it, waits for camera readout and sends it outside the lock,
        /// so the lock is not held during sleeps or driver I/O.
        /// </summary>
        private string? AcquireTask(string illuminationSettings, string exposureSettings,
            bool camera1, bool camera2, bool? overrideIllumination1 = null, bool? overrideIllumination2 = null,
            int? overrideExposureTime = null, int? overrideScanRange = null, bool? overrideScanFullFOV = null)
        {
            AcquisitionCommands readoutCommand;
            IImmutableList<double> scannersVoltage;
            IImmutableSet<byte> usedCameras;

            lock (ObjectLock)
            {
                var illuminationSetting = _activeIlluminationSettings.GetItem(illuminationSettings);
                if (illuminationSetting == null)
                    return $"Illumination settings '{illuminationSettings}' does not exit.";

                var exposureSetting = _activeExposureSettings.GetItem(exposureSettings);
                if (exposureSetting == null)
                    return $"Exposure settings '{exposureSettings}' does not exit.";

                // Full FOV wins over any explicit range, including overrideScanRange; with full
                // FOV off, overrideScanRange replaces the range from the settings.
                double scanRangeUm = overrideScanRange ?? exposureSetting.Range;
                if (overrideScanFullFOV ?? exposureSetting.IsRangeFullFOV)
                {
                    if (_cameraDevice.FieldOfView == null)
                        return "Camera field of view is not defined.";
                    scanRangeUm = _cameraDevice.FieldOfView.Value * FOVFactor + FOVRangeMargin;
                }

                var illuminationMagnification = _objectiveBlockComponent.IlluminationMagnification;
                var refractiveIndex = _objectiveBlockComponent.RefractiveIndex;
                if (illuminationMagnification == null || refractiveIndex == null)
                    return "Objective block information are missing.";

                // Cameras are keyed by their digital output channel; with both flags false the set
                // is empty and no readout wait or stopwatch restart happens.
                var usedCamerasBuilder = ImmutableHashSet.CreateBuilder<byte>();
                if (camera1)
                    usedCamerasBuilder.Add((byte)_deviceSettings.Camera1DOChannel);
                if (camera2)
                    usedCamerasBuilder.Add((byte)_deviceSettings.Camera2DOChannel);
                usedCameras = usedCamerasBuilder.ToImmutable();

                var illuminationParametersList = ImmutableArray.CreateBuilder<IlluminationParameters>();

                // The first IlluminationParameters argument is true for module 1 and false for
                // module 2; with neither illumination enabled the list goes to the generator
                // empty.
                if (overrideIllumination1 ?? exposureSetting.Illumination1)
                {
                    // Pivoting needs both rotation limits, because the module's min and max X
                    // rotation are passed on for pivoting and a missing value fails the request
                    // here.
                    if (exposureSetting.Pivoting)
                    {
                        if (_illuminationModuleDevice1.CurrentMinRotationX == null || _illuminationModuleDevice1.CurrentMaxRotationX == null)
                            return "Pivoting is enabled in exposure settings, but min and max rotations X for pivoting are not defined for illumination 1.\nRun objective block alignment to measure pivoting rotation range, or disable pivoting.";
                    }

                    illuminationParametersList.Add(new IlluminationParameters(
                        true,
                        TranslationX: _illuminationModuleDevice1.CurrentTranslationX,
                        RotationX: _illuminationModuleDevice1.CurrentRotationX,
                        MinRotationX: _illuminationModuleDevice1.CurrentMinRotationX,
                        MaxRotationX: _illuminationModuleDevice1.CurrentMaxRotationX,
                        TranslationZ: _illuminationModuleDevice1.CurrentTranslationZ,
                        RotationZ: _illuminationModuleDevice1.CurrentRotationZ,
                        Scanner1Offset: _illuminationModuleDevice1.CurrentScanner1Offset,
                        Scanner2Offset: _illuminationModuleDevice1.CurrentScanner2Offset,
                        Scanner3Offset: _illuminationModuleDevice1.CurrentScanner3Offset,
                        Scanner4Offset: _illuminationModuleDevice1.CurrentScanner4Offset));
                }

                if (overrideIllumination2 ?? exposureSetting.Illumination2)
                {
                    if (exposureSetting.Pivoting)
                    {
                        if (_illuminationModuleDevice2.CurrentMinRotationX == null || _illuminationModuleDevice2.CurrentMaxRotationX == null)
                            return "Pivoting is enabled in exposure settings, but min and max rotations X for pivoting are not defined for illumination 2.\nRun objective block alignment to measure pivoting rotation range, or disable pivoting.";
                    }

                    illuminationParametersList.Add(new IlluminationParameters(
                        false,
                        TranslationX: _illuminationModuleDevice2.CurrentTranslationX,
                        RotationX: _illuminationModuleDevice2.CurrentRotationX,
                        MinRotationX: _illuminationModuleDevice2.CurrentMinRotationX,
                        MaxRotationX: _illuminationModuleDevice2.CurrentMaxRotationX,
                        TranslationZ: _illuminationModuleDevice2.CurrentTranslationZ,
                        RotationZ: _illuminationModuleDevice2.CurrentRotationZ,
                        Scanner1Offset: _illuminationModuleDevice2.CurrentScanner1Offset,
                        Scanner2Offset: _illuminationModuleDevice2.CurrentScanner2Offset,
                        Scanner3Offset: _illuminationModuleDevice2.CurrentScanner3Offset,
                        Scanner4Offset: _illuminationModuleDevice2.CurrentScanner4Offset));
                }


                (readoutCommand, scannersVoltage) = AcquisitionCommandsHelper.GenerateAcquisitionCommands(
                    _deviceSettings,
                    _objectiveSettings,
                    _scannersVoltage,
                    usedCameras,
                    overrideExposureTime ?? exposureSetting.ExposureTime,
                    illuminationSetting.IlluminIntensities,
                    illuminationParametersList.ToImmutable(),
                    exposureSetting.Pivoting,
                    PulsedIlluminationEnabled,
                    (double)illuminationMagnification,
                    (double)refractiveIndex,
                    scanRangeUm);

            }

            // Check if there is anything wrong with the command.
            var error = readoutCommand.Validate();
            // Validation runs before any wait or hardware access, so a rejected command leaves the
            // cameras' timing and _scannersVoltage unchanged.
            if (error != null)
                return error;

            // Waits only for the cameras this exposure uses.
            WaitForCameraReadout(usedCameras);

            error = Driver.Acquire(readoutCommand);
            // Stopwatches are restarted before the error check, so even a failed driver call
            // counts as a camera activation and delays the next exposure.
            UpdateCameraActivationTime(usedCameras);
            if (error != null)
                return error;

            lock (ObjectLock)
            {
                // Stores the end voltages only after the driver succeeded, so a failed acquisition
                // leaves the previous values as the start point for the next command.
                _scannersVoltage = scannersVoltage;
            }

            return null;
        }

        /// <summary>
        /// Legacy path: fills an AcquisitionParametersILM2 object and lets it compute a readout
        /// command and a scan command. Unlike AcquireTask it calls no Validate, does no camera
        /// readout wait, leaves _scannersVoltage untouched and also requires detection
        /// magnification.
        /// </summary>
        private string? AcquireTaskOld(string illuminationSettings, string exposureSettings,
            bool camera1, bool camera2, bool? overrideIllumination1 = null, bool? overrideIllumination2 = null,
            int? overrideExposureTime = null, int? overrideScanRange = null, bool? overrideScanFullFOV = null)
        {
            AcquisitionCommands readoutCommand;
            AcquisitionCommands scanCommand;

            lock (ObjectLock)
            {
                var illuminationSetting = _activeIlluminationSettings.GetItem(illuminationSettings);
                if (illuminationSetting == null)
                    return $"Illumination settings '{illuminationSettings}' does not exit.";

                var exposureSetting = _activeExposureSettings.GetItem(exposureSettings);
                if (exposureSetting == null)
                    return $"Exposure settings '{exposureSettings}' does not exit.";

                double scanRangeUm = overrideScanRange ?? exposureSetting.Range;
                if (overrideScanFullFOV ?? exposureSetting.IsRangeFullFOV)
                {
                    if (_cameraDevice.FieldOfView == null)
                        return "Camera field of view is not defined.";
                    scanRangeUm = _cameraDevice.FieldOfView.Value * FOVFactor + FOVRangeMargin;
                }

                var illuminationMagnification = _objectiveBlockComponent.IlluminationMagnification;
                var detectionMagnification = _objectiveBlockComponent.DetectionMagnification;
                var refractiveIndex = _objectiveBlockComponent.RefractiveIndex;
                if (illuminationMagnification == null || detectionMagnification == null || refractiveIndex == null)
                    return "Objective block information are missing.";

                var acqParams = new AcquisitionParametersILM2()
                {
                    // Optical parameters.
                    IlluminationMagnification = (double)illuminationMagnification,
                    DetectionMagnification = (double)detectionMagnification,
                    RefractiveIndex = (double)refractiveIndex,

                    // Physical parameters.
                    ScanRange = scanRangeUm,
                    ExposureTime = overrideExposureTime ?? exposureSetting.ExposureTime,

                    // Camera switches.
                    Camera1Enabled = camera1,
                    Camera2Enabled = camera2,

                    // Illumination intensities.
                    IlluminIntensities = new Dictionary<string, double>(illuminationSetting.IlluminIntensities),

                    // Illumination 1 settings.
                    Illumin1Enable = overrideIllumination1 ?? exposureSetting.Illumination1,
                    Illumin1TranslationX = _illuminationModuleDevice1.CurrentTranslationX,
                    Illumin1RotationX = _illuminationModuleDevice1.CurrentRotationX,
                    Illumin1TranslationZ = _illuminationModuleDevice1.CurrentTranslationZ,
                    Illumin1RotationZ = _illuminationModuleDevice1.CurrentRotationZ,
                    Illumin1Scanner1Offset = _illuminationModuleDevice1.CurrentScanner1Offset,
                    Illumin1Scanner2Offset = _illuminationModuleDevice1.CurrentScanner2Offset,
                    Illumin1Scanner3Offset = _illuminationModuleDevice1.CurrentScanner3Offset,
                    Illumin1Scanner4Offset = _illuminationModuleDevice1.CurrentScanner4Offset,

                    // Illumination 2 settings.
                    Illumin2Enable = overrideIllumination2 ?? exposureSetting.Illumination2,
                    Illumin2TranslationX = _illuminationModuleDevice2.CurrentTranslationX,
                    Illumin2RotationX = _illuminationModuleDevice2.CurrentRotationX,
                    Illumin2TranslationZ = _illuminationModuleDevice2.CurrentTranslationZ,
                    Illumin2RotationZ = _illuminationModuleDevice2.CurrentRotationZ,
                    Illumin2Scanner1Offset = _illuminationModuleDevice2.CurrentScanner1Offset,
                    Illumin2Scanner2Offset = _illuminationModuleDevice2.CurrentScanner2Offset,
                    Illumin2Scanner3Offset = _illuminationModuleDevice2.CurrentScanner3Offset,
                    Illumin2Scanner4Offset = _illuminationModuleDevice2.CurrentScanner4Offset,

                    // Pulsed illumination.
                    PulsedIlluminationEnabled = PulsedIlluminationEnabled,
                };

                // Both commands are computed under the lock, from the same settings snapshot.
                readoutCommand = acqParams.CalculateReadoutCommand(_deviceSettings, _objectiveSettings);
                scanCommand = acqParams.CalculateAcquisitionCommand(_deviceSettings, _objectiveSettings);
            }

            // The readout command goes first; if it fails, the scan command is never sent.
            var error = Driver.Acquire(readoutCommand);
            if (error != null)
                return error;

            return Driver.Acquire(scanCommand);
        }

        /// <summary>
        /// Queued as "Photomanipulate"; illuminationIntensityExternal is used only when
        /// illuminationInternal is false, and illuminationSettings only when it is true.
        /// </summary>
        public DeviceTaskResult Photomanipulate(string illuminationSettings, RegionUserSettings regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            return InvokeTask(
                () =>
                {
                    if (LegacyModeEnabled)
                        return DevicePhotomanipulateOld(illuminationSettings, regionSettings, illuminationInternal, illuminationIntensityExternal);
                    else
                        return DevicePhotomanipulate(illuminationSettings, regionSettings, illuminationInternal, illuminationIntensityExternal);
                },
                "Photomanipulate");
        }

        /// <summary>
        /// Chains three generators, each starting from the voltages the previous one ends on:
        /// start, a list of scan commands for the region, then end. All commands are validated
        /// before any is sent, and the end command is sent even if the start or a scan fails, so
        /// the scanners always receive the end sequence.
        /// </summary>
        private string? DevicePhotomanipulate(string illuminationSettings, RegionUserSettings regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            // Read without any lock, unlike the other objective block values in AcquireTask, which
            // are read under ObjectLock.
            var detectionMagnification = _objectiveBlockComponent.DetectionMagnification;
            if (detectionMagnification == null)
                return "Objective block information are missing.";

            PhotomanParameters photomanParameters;
            IImmutableSet<byte> selectedCameras;
            AcquisitionCommands photomanStartCommand;
            IImmutableList<double> scannersVoltage;
            IImmutableList<AcquisitionCommands> scanCommands;
            IImmutableList<double> scanVoltage;
            AcquisitionCommands photomanEndCommand;
            IImmutableList<double> scannersVoltageEnd;

            // The photomanipulation component's own lock keeps the base offsets, the internal or
            // external X/Y offsets and the region snapshot consistent with each other.
            lock (_photomanipulationComponent.ObjectLock)
            {
                var baseOffsets = _photomanipulationComponent.BaseOffsetsInternal;
                var offsetX = illuminationInternal ? _photomanipulationComponent.InternalOffsetX : _photomanipulationComponent.ExternalOffsetX;
                var offsetY = illuminationInternal ? _photomanipulationComponent.InternalOffsetY : _photomanipulationComponent.ExternalOffsetY;

                // The factor converts micrometers to scanner volts for the current detection
                // magnification. The Y offset moves scanner 1 up and the X offset moves scanner 2
                // down: base 0.2 V, offsetY 5 um and a factor of 0.01 V/um give Scanner1Offset
                // 0.25 V.
                var umToVFactor = AcquisitionCommandsHelper.GetPhotomanipulationUmToVFactor(_deviceSettings, (double)detectionMagnification);
                photomanParameters = new(
                    Scanner1Offset: baseOffsets.Scanner1Offset + offsetY * umToVFactor,
                    Scanner2Offset: baseOffsets.Scanner2Offset - offsetX * umToVFactor,
                    Scanner3Offset: baseOffsets.Scanner3Offset,
                    Scanner4Offset: baseOffsets.Scanner4Offset
                );

                // The region is cloned so the commands are built from a fixed copy, even if the
                // caller changes the region while the task runs.
                regionSettings = (RegionUserSettings)regionSettings.Clone();
            }

            // Photomanipulation always uses the camera on Camera2DOChannel, whatever cameras the
            // acquisition settings name.
            selectedCameras = ImmutableHashSet.Create((byte)_deviceSettings.Camera2DOChannel);

            IImmutableDictionary<string, double> illuminIntensities;

            lock (ObjectLock)
            {
                if (illuminationInternal)
                {
                    if (string.IsNullOrEmpty(illuminationSettings))
                        return $"Illumination settings is not selected.";
                    var illuminationSetting = _activeIlluminationSettings.GetItem(illuminationSettings);
                    if (illuminationSetting == null)
                        return $"Illumination settings '{illuminationSettings}' does not exit.";

                    illuminIntensities = illuminationSetting.IlluminIntensities;
                }
                else
                {
                    // External illumination is expressed as a single intensity under the key
                    // "PhotomanipulationExternal" instead of a named illumination settings item.
                    illuminIntensities = ImmutableDictionary.Create<string, double>().Add("PhotomanipulationExternal", illuminationIntensityExternal);
                }

                (photomanStartCommand, scannersVoltage) = AcquisitionCommandsHelper.GeneratePhotomanStartCommands(_deviceSettings, _scannersVoltage, photomanParameters);
                (scanCommands, scanVoltage) = AcquisitionCommandsHelper.GenerateScanPhotomanCommands(_deviceSettings, scannersVoltage, selectedCameras, photomanParameters, regionSettings, illuminIntensities, (double)detectionMagnification);
                (photomanEndCommand, scannersVoltageEnd) = AcquisitionCommandsHelper.GeneratePhotomanEndCommands(_deviceSettings, scanVoltage);
            }

            // Check if there is anything wrong with the command.

            var error = photomanStartCommand.Validate();

            // Only the first validation error is kept; the remaining commands are skipped once one
            // fails.
            foreach (var scanCommand in scanCommands)
            {
                if (error == null)
                    error = scanCommand.Validate();
            }

            if (error == null)
                error = photomanEndCommand.Validate();

            if (error != null)
                return error;

            // Send commands to device.

            error = Driver.Acquire(photomanStartCommand);
            // Scans run only if the start command succeeded; each success moves the stored
            // voltages forward so that a break leaves them at the last state the driver accepted.
            if (error == null)
            {
                lock (ObjectLock)
                {
                    _scannersVoltage = scannersVoltage;
                }

                WaitForCameraReadout(selectedCameras);

                foreach (var scanCommand in scanCommands)
                {
                    error = Driver.Acquire(scanCommand);
                    if (error != null)
                        break;

                    lock (ObjectLock)
                    {
                        // Each scan command ends on the same scanVoltage, so the stored value is
                        // identical after any successful scan.
                        _scannersVoltage = scanVoltage;
                    }
                }

                // Restarted only when the start succeeded, even if a scan failed partway, since by
                // then the camera may already have been triggered.
                UpdateCameraActivationTime(selectedCameras);
            }

            // Sent unconditionally to bring the scanners to the end state; _scannersVoltage takes
            // the end voltages only if this call succeeds.
            var errorEnd = Driver.Acquire(photomanEndCommand);
            if (errorEnd == null)
            {
                lock (ObjectLock)
                {
                    _scannersVoltage = scannersVoltageEnd;
                }
            }

            // A start or scan error is reported before an end error, so the first failure in
            // sequence is what the caller sees.
            if (error != null)
                return error;

            if (errorEnd != null)
                return errorEnd;

            return null;
        }

        /// <summary>
        /// Legacy photomanipulation: fills an AcquisitionParametersILM2 object, sends its start
        /// command, repeats its photomanipulate command Repetitions times, then always sends its
        /// stop command. It does no validation, does no camera wait and does not update
        /// _scannersVoltage.
        /// </summary>
        private string? DevicePhotomanipulateOld(string illuminationSettings, RegionUserSettings regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            IlluminationUserSettings illumination = null;

            // Check temporal parameteres input.

            if (illuminationInternal)
            {
                // These checks apply only to internal illumination; with external illumination the
                // illumination stays null and only PhotomanIntensityExternal is set.
                if (string.IsNullOrEmpty(illuminationSettings))
                    return $"Illumination settings is not selected.";

                // Only the lookup is locked; the returned item is used after the lock is released.
                lock (ObjectLock)
                    illumination = _activeIlluminationSettings.GetItem(illuminationSettings);

                if (illumination == null)
                    return $"Illumination settings '{illuminationSettings}' does not exit.";
            }

            var illuminationMagnification = _objectiveBlockComponent.IlluminationMagnification;
            var detectionMagnification = _objectiveBlockComponent.DetectionMagnification;
            var refractiveIndex = _objectiveBlockComponent.RefractiveIndex;
            // All three values must be present even though this path mainly uses detection
            // magnification for the scanner factor.
            if (illuminationMagnification == null || detectionMagnification == null || refractiveIndex == null)
                return "Objective block information are missing.";

            var acqParams = new AcquisitionParametersILM2()
            {
                // Optical parameters.
                IlluminationMagnification = (double)illuminationMagnification,
                DetectionMagnification = (double)detectionMagnification,
                RefractiveIndex = (double)refractiveIndex,

                // Photomanipulation.
                PhotomanInternal = illuminationInternal,
            };

            if (illuminationInternal)
            {
                acqParams.PhotomanIntensities = new Dictionary<string, double>(illumination.IlluminIntensities);
            }
            else
            {
                acqParams.PhotomanIntensityExternal = illuminationIntensityExternal;
            }

            // Make a copy of region settings.

            int photomanRepetitions;

            // Region values are copied under the region's own lock so they come from one
            // consistent state; rectangles and ellipses are rejected here before any command is
            // sent.
            lock (regionSettings.ObjectLock)
            {
                if (regionSettings.Type == RegionType.Rectangle)
                    return $"Rectangle region type is not supported in legacy photomanipulation mode.";
                if (regionSettings.Type == RegionType.Ellipse)
                    return $"Ellipse region type is not supported in legacy photomanipulation mode.";

                acqParams.PhotomanExposureTime = regionSettings.ExposureTime;
                acqParams.PhotomanRegionType = regionSettings.Type;
                acqParams.PhotomanWidth = regionSettings.Width;
                acqParams.PhotomanHeight = regionSettings.Height;
                acqParams.PhotomanRotation = regionSettings.Rotation;
                photomanRepetitions = regionSettings.Repetitions;
            }

            lock (_photomanipulationComponent.ObjectLock)
            {
                var photomanipulationBaseOffset = _photomanipulationComponent.BaseOffsetsInternal;
                var photomanipulationOffsetX = illuminationInternal ? _photomanipulationComponent.InternalOffsetX : _photomanipulationComponent.ExternalOffsetX;
                var photomanipulationOffsetY = illuminationInternal ? _photomanipulationComponent.InternalOffsetY : _photomanipulationComponent.ExternalOffsetY;

                // Scales the configured factor by detection magnification over the reference: with
                // a factor of 0.02, magnification 40 and a reference of 20, it becomes 0.04 V per
                // um.
                var photomanScannerFactor = _deviceSettings.PhotomanScannerFactor * ((double)detectionMagnification / AcquisitionParametersILM2.PhotomanReferenceMagnification);

                // Same axis mapping as the new path: Y adds to scanner 1, X subtracts from scanner
                // 2, and scanners 3 and 4 keep their base offsets.
                acqParams.PhotomanScanner1Offset = photomanipulationBaseOffset.Scanner1Offset + photomanipulationOffsetY * photomanScannerFactor;
                acqParams.PhotomanScanner2Offset = photomanipulationBaseOffset.Scanner2Offset - photomanipulationOffsetX * photomanScannerFactor;
                acqParams.PhotomanScanner3Offset = photomanipulationBaseOffset.Scanner3Offset;
                acqParams.PhotomanScanner4Offset = photomanipulationBaseOffset.Scanner4Offset;
            }

            var photomanStartCommand = acqParams.CalculatePhotomanStartCommand(_deviceSettings);

            // Send commands to device.

            var error = Driver.Acquire(photomanStartCommand);
            if (error == null)
            {
                var photomanipulateCommand = acqParams.CalculatePhotomanipulateCommand(_deviceSettings);

                // A Repetitions value of zero or less sends no photomanipulate command, but the
                // stop command is still sent.
                for (var i = 0; i < photomanRepetitions; ++i)
                {
                    error = Driver.Acquire(photomanipulateCommand);
                    if (error != null)
                        break;
                }
            }

            // The stop command is always computed and sent, even after a failed start or
            // repetition, and its error is returned only when no earlier error occurred.
            var photomanStopCommand = acqParams.CalculatePhotomanStopCommand(_deviceSettings);
            var errorStop = Driver.Acquire(photomanStopCommand);

            if (error != null)
                return error;

            if (errorStop != null)
                return errorStop;

            return null;
        }

    }
}
