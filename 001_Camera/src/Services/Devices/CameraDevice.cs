/*
 * Wraps a camera driver as a device that loads its settings, owns an image buffer sized to the
 * full sensor, and runs acquisitions that fill that buffer, optionally stream it to disk and feed
 * the image viewer. Initialize must run first, to read the sensor size, load component, objective
 * and user settings and build the buffer. LoadDependencies must then supply the stage, viewer and
 * objective block that voxel size, display handling and acquisition metadata read. User settings
 * are kept as pending and active copies that alias each other until FreezeUserSettings replaces
 * the active ones with clones, so later edits no longer reach what SetTask, ConnectTask and
 * SaveUserSettings read. Set, OffsetSet and AcquireStart hand their work to the inherited task
 * methods; acquisition releases its caller once the driver is initialized while frames keep
 * arriving on the device task.
 */
namespace Camera.Services.Devices;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Threading;
using Camera.Models;
using Camera.Models.Settings;
using Camera.Services.Drivers;
using Camera.Services.Devices.Models;
using Camera.Services.Devices.Models.Commands;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageProviders.ImageWriters;
using ImageIO.Utilities;
using MicroscopeCommon.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using ObjectiveBlock;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.TaskOrchestrator;
using StageXYZ.Services.Devices;
using ImageIO.Utilities.Jetraw;
using ImageViewer.Models;

public class CameraDevice : BaseDevice<ICameraDriver>
{
    private const string CompanyName = "Alrinor Microsystems";
    private const string SoftwareName = "Cyvonex Microscope Control Software";
    /// <summary>
    /// Section names under which the three user settings sets are loaded in Initialize and saved in
    /// SaveUserSettings; both sides must use the same name, or saved settings are not found on the
    /// next load.
    /// </summary>
    private const string DeviceUserSettingsName = "DeviceSettings";
    private const string CameraSettingsName = "CameraSettings";
    private const string StorageSettingsName = "StorageSettings";

    /// <summary>
    /// Stays null until LoadDependencies runs; Update and AcquireTask tolerate a missing stage,
    /// falling back to no stage update and a Z-stack direction of 1.
    /// </summary>
    private StageXYZDevice? _stageXYZDevice = null;
    /// <summary>
    /// Dereferenced with the null-forgiving operator by VoxelXYSize and AcquireTask, so
    /// LoadDependencies must have run before either is used.
    /// </summary>
    private ObjectiveBlockComponent? _objectiveBlockComponent = null;
    /// <summary>
    /// Context of the previous acquisition, kept by CheckDisplayReset to tell a live-to-live
    /// restart from any other change of mode.
    /// </summary>
    private AcquisitionContext? _previousAcquisitionContext = null;

    /// <summary>
    /// Read from the executing assembly on each access and written into every image's metadata.
    /// </summary>
    private static Version SoftwareVersion => Assembly.GetExecutingAssembly().GetName().Version;

    /// <summary>
    /// Pixels are stored as two bytes each, for both the buffer and the metadata image size; a 2048
    /// by 2048 frame therefore takes 8,388,608 bytes.
    /// </summary>
    public const int BytesPerPixel = 2;

    /// <summary>
    /// Extends the base command list with the camera commands, so the base device accepts them as
    /// well as its own.
    /// </summary>
    public override IImmutableList<Type> CommandsType => base.CommandsType.AddRange(
        [typeof(DisplayedViewSetCommand), typeof(ImageGetCommand), typeof(ImageInfoGetCommand),
        typeof(GetMaxProjectionCommand), typeof(GetSensorInfoCommand),
        typeof(OffsetGetCommand), typeof(OffsetSetCommand)]);
    protected override IImmutableList<Type> DriversType =>
        [typeof(Drivers.HamamatsuCameraDriver.HamamatsuCameraDriver), typeof(Drivers.K8Camera.K8CameraDriver),
        typeof(Drivers.SoftwareCameraDriver.SoftwareCameraDriver)];

    public CameraComponentSettings DeviceSettings { get; private set; }
    public CameraDeviceObjectiveSettings ObjectiveSettings { get; private set; }
    /// <summary>
    /// Both list properties expose the pending copies, so edits made through them stay out of the
    /// active copies while settings are frozen.
    /// </summary>
    public UserSettingsList<CameraUserSettings> CameraSettings => _pendingCameraSettings;
    public UserSettingsList<StorageUserSettings> StorageSettings => _pendingStorageSettings;

    public ImageBuffer Buffer { get; private set; }
    public IImageProvider ImageProvider {
        get => GetProperty(ref _imageProvider);
        private set => SetProperty(ref _imageProvider, value);
    }
    public global::ImageViewer.Models.ImageViewer ImageViewer { get; private set; }

    /// <summary>
    /// While unfrozen, active and pending are the same objects, so every comparison is equal and
    /// this is false; after FreezeUserSettings it reports whether any pending copy's
    /// ModifiedVersion differs from that of its frozen clone.
    /// </summary>
    public override bool HasPendingChanges
    {
        get
        {
            lock (ObjectLock)
            {
                if (_pendingDeviceUserSettings.ModifiedVersion != _activeDeviceUserSettings.ModifiedVersion)
                {
                    return true;
                }
                if (_pendingCameraSettings.ModifiedVersion != _activeCameraSettings.ModifiedVersion)
                {
                    return true;
                }
                if (_pendingStorageSettings.ModifiedVersion != _activeStorageSettings.ModifiedVersion)
                {
                    return true;
                }

                return false;
            }
        }
    }

    public string? CurrentCameraSettings {
        get => GetProperty(ref _currentCameraSettings);
        private set => SetProperty(ref _currentCameraSettings, value);
    }
    public string? CurrentStorageSettings {
        get => GetProperty(ref _currentStorageSettings);
        private set => SetProperty(ref _currentStorageSettings, value);
    }

    /// <summary>
    /// Null whenever the driver fails to read the temperature in Update; the setter skips
    /// SetProperty when the value has not changed.
    /// </summary>
    public double? SensorTemperature {
        get => GetProperty(ref _sensorTemperature);
        private set
        {
            if (_sensorTemperature != value)
            {
                SetProperty(ref _sensorTemperature, value);
            }
        }
    }
    public int SensorWidth {
        get => GetProperty(ref _sensorWidth);
        private set => SetProperty(ref _sensorWidth, value);
    }
    public int SensorHeight {
        get => GetProperty(ref _sensorHeight);
        private set => SetProperty(ref _sensorHeight, value);
    }
    /// <summary>
    /// Update reassigns all four AOI values from the driver each time it runs, so the equality
    /// guards skip SetProperty when the driver reports the same value again.
    /// </summary>
    public int AOIOffsetX {
        get => GetProperty(ref _aoiOffsetX);
        private set
        {
            if (_aoiOffsetX == value)
            {
                return;
            }

            SetProperty(ref _aoiOffsetX, value);
        }
    }
    public int AOIOffsetY {
        get => GetProperty(ref _aoiOffsetY);
        private set
        {
            if (_aoiOffsetY == value)
            {
                return;
            }

            SetProperty(ref _aoiOffsetY, value);
        }
    }
    public int AOIWidth {
        get => GetProperty(ref _aoiWidth);
        private set
        {
            if (_aoiWidth == value)
            {
                return;
            }

            SetProperty(ref _aoiWidth, value);
        }
    }
    public int AOIHeight {
        get => GetProperty(ref _aoiHeight);
        private set
        {
            if (_aoiHeight == value)
            {
                return;
            }

            SetProperty(ref _aoiHeight, value);
        }
    }
    public string? StoragePath {
        get => GetProperty(ref _storagePath);
        private set => SetProperty(ref _storagePath, value);
    }
    public ImageFormat StorageFormat {
        get => GetProperty(ref _storageFormat);
        private set => SetProperty(ref _storageFormat, value);
    }
    public CompressionMethod StorageCompression {
        get => GetProperty(ref _storageCompression);
        private set => SetProperty(ref _storageCompression, value);
    }
    public bool StorageProject {
        get => GetProperty(ref _storageProject);
        private set => SetProperty(ref _storageProject, value);
    }
    public bool StorageAutosave {
        get => GetProperty(ref _storageAutosave);
        private set => SetProperty(ref _storageAutosave, value);
    }
    public bool StorageSavePyramid {
        get => GetProperty(ref _storageSavePyramid);
        private set => SetProperty(ref _storageSavePyramid, value);
    }

    /// <summary>
    /// Sensor pixel size divided by the detection magnification, rounded to three decimals with
    /// Math.Round's default midpoint-to-even rule: 6.5 / 20 gives 0.325, and 6.5 / 40 = 0.1625
    /// gives 0.162. Null while the magnification is unknown, which also makes AcquireTask refuse to
    /// acquire.
    /// </summary>
    public double? VoxelXYSize {
        get
        {
            if (_objectiveBlockComponent!.DetectionMagnification is null) return null;
            return Math.Round(DeviceSettings.SensorPixelSize / _objectiveBlockComponent.DetectionMagnification.Value, 3);
        }
    }
    public int ObjectiveOffsetX {
        get => GetProperty(ref _objectiveOffsetX);
        private set => SetProperty(ref _objectiveOffsetX, value);
    }
    public int ObjectiveOffsetY {
        get => GetProperty(ref _objectiveOffsetY);
        private set => SetProperty(ref _objectiveOffsetY, value);
    }
    /// <summary>
    /// Uses the full SensorWidth rather than the current AOI width: a voxel size of 0.325 on a
    /// 2048-pixel-wide sensor gives 665.6.
    /// </summary>
    public double? FieldOfView
    {
        get
        {
            if (VoxelXYSize is null) return null;

            return VoxelXYSize.Value * SensorWidth;
        }
    }

    public bool CanUseJetraw {
        get => GetProperty(ref _canUseJetraw);
        private set => SetProperty(ref _canUseJetraw, value);
    }

    /// <summary>
    /// Filled by InitJetraw through a ref argument; it stays empty when either library is missing
    /// or the license check fails, and the driver is then asked to choose from an empty list.
    /// </summary>
    private IImmutableList<string> _jetrawIdentifiers = ImmutableList<string>.Empty;

    /// <summary>
    /// Active lists start as aliases of the pending ones, matching the unfrozen state. The camera
    /// list is given InitializeCameraSettings, which fills an item's AOI with the sensor size, so
    /// any call made before Initialize reads the sensor would write zeros; the storage list gets no
    /// such callback.
    /// </summary>
    public CameraDevice()
    {
        _pendingCameraSettings = new UserSettingsList<CameraUserSettings>("Camera", InitializeCameraSettings);
        _pendingCameraSettings.SetOwner(this);
        _activeCameraSettings = _pendingCameraSettings;
        _pendingStorageSettings = new UserSettingsList<StorageUserSettings>("Storage", null);
        _pendingStorageSettings.SetOwner(this);
        _activeStorageSettings = _pendingStorageSettings;
    }


    /// <summary>
    /// Steps run in a fixed order and stop at the first failure, returning its message with a
    /// prefix; later steps are skipped, so on failure the buffer and some settings are left
    /// unassigned.
    /// </summary>
    public override string? Initialize(string name, MicroscopeAppServices services)
    {
        string? error = base.Initialize(name, services);
        if (error is not null)
        {
            return error;
        }

        // Read before anything else because the buffer dimensions and InitializeCameraSettings
        // both depend on the sensor size.
        SensorWidth = Driver.SensorWidth;
        SensorHeight = Driver.SensorHeight;

        error = services.SettingsManager.LoadComponentSettings(name, out CameraComponentSettings? deviceSettings);
        if (error is not null)
        {
            return "Settings are not valid. " + error;
        }
        // Only one or two views are accepted, matching the two cameras and View1/View2 handling in
        // acquisition.
        if(deviceSettings.Views != 1 && deviceSettings.Views != 2)
        {
            return "Settings are not valid. Views mut be 1 or 2.";
        }
        DeviceSettings = deviceSettings;

        error = services.SettingsManager.LoadObjectiveSettings(name, out CameraDeviceObjectiveSettings? objectiveSettings);
        if (error is not null)
        {
            return "Objective settings are not valid. " + error;
        }
        ObjectiveSettings = objectiveSettings;
        ObjectiveOffsetX = ObjectiveSettings.OffsetX;
        ObjectiveOffsetY = ObjectiveSettings.OffsetY;

        // The out argument replaces the pending device user settings object, which is then owned
        // by this device and aliased as the active one.
        error = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName, out _pendingDeviceUserSettings, false);
        if (error is not null)
        {
            return "User settings are not valid. " + error;
        }
        _pendingDeviceUserSettings.SetOwner(this);
        _activeDeviceUserSettings = _pendingDeviceUserSettings;

        // Both lists are loaded into the existing pending objects rather than replaced, so the
        // aliases set up in the constructor and the exposed list properties stay valid.
        error = services.SettingsManager.LoadUserSettingsList(name, CameraSettingsName, _pendingCameraSettings);
        if (error is not null)
        {
            return "Camera settings are not valid. " + error;
        }

        error = services.SettingsManager.LoadUserSettingsList(name, StorageSettingsName, _pendingStorageSettings);
        if (error is not null)
        {
            return "Storage settings are not valid. " + error;
        }

        // The buffer is sized to the full sensor, not to any AOI, so every AOI the driver can set
        // fits into it.
        Buffer = new ImageBuffer(DeviceSettings.BufferLength, DeviceSettings.Channels, DeviceSettings.Views, SensorWidth,
             SensorHeight, 10000, BytesPerPixel);

        error = InitJetraw();
        if (error is not null)
        {
            return "Jetraw initialization failed. " + error;
        }

        return null;
    }

    /// <summary>
    /// A missing library or a failed license is treated as no Jetraw support and returns null; only
    /// a failure while listing the available identifiers is reported as an error.
    /// </summary>
    private string? InitJetraw()
    {
        if (!DPCore.IsLibraryInstalled() || !Jetraw.IsLibraryInstalled())
        {
            return null;
        }

        DPCore.dpcore_init();
        if (!Jetraw.CheckLicense())
        {
            return null;
        }

        return DPCore.GetAvailableIdentifiers(ref _jetrawIdentifiers);
    }

    /// <summary>
    /// Not part of Initialize; VoxelXYSize, CheckDisplayReset and CheckImageProvider all read these
    /// objects, so this must run before any acquisition or Update.
    /// </summary>
    public void LoadDependencies(StageXYZDevice stageXYZDevice, global::ImageViewer.Models.ImageViewer imageViewer,
        ObjectiveBlockComponent objectiveBlockComponent)
    {
        _stageXYZDevice = stageXYZDevice;
        this.ImageViewer = imageViewer;
        _objectiveBlockComponent = objectiveBlockComponent;
    }

    /// <summary>
    /// Saves the active copies, which are the frozen snapshot when frozen; the three saves stop at
    /// the first error, leaving any later set unwritten.
    /// </summary>
    public override string? SaveUserSettings(string directory)
    {
        lock(ObjectLock)
        {
            string? error = Services.SettingsManager.SaveSettings(directory, Name, DeviceUserSettingsName,
                _activeDeviceUserSettings, false);
            if (error is not null) return error;

            error = Services.SettingsManager.SaveSettings(directory, Name, CameraSettingsName, _activeCameraSettings, false);
            if (error is not null) return error;

            error = Services.SettingsManager.SaveSettings(directory, Name, StorageSettingsName, _activeStorageSettings, false);
            if (error is not null) return error;
        }

        return null;
    }

    /// <summary>
    /// Each pending object is cloned and the clone given this device as owner, so edits to pending
    /// no longer reach the active copies until UnfreezeUserSettings.
    /// </summary>
    public override void FreezeUserSettings()
    {
        lock (ObjectLock)
        {
            _activeDeviceUserSettings = (CameraDeviceUserSettings)_pendingDeviceUserSettings.Clone();
            _activeDeviceUserSettings.SetOwner(this);
            _activeCameraSettings = (UserSettingsList<CameraUserSettings>)_pendingCameraSettings.Clone();
            _activeCameraSettings.SetOwner(this);
            _activeStorageSettings = (UserSettingsList<StorageUserSettings>)_pendingStorageSettings.Clone();
            _activeStorageSettings.SetOwner(this);
        }
    }

    /// <summary>
    /// Points the active copies back at the pending ones, discarding the frozen clones.
    /// </summary>
    public override void UnfreezeUserSettings()
    {
        lock (ObjectLock)
        {
            _activeDeviceUserSettings = _pendingDeviceUserSettings;
            _activeCameraSettings = _pendingCameraSettings;
            _activeStorageSettings = _pendingStorageSettings;
        }
    }

    /// <summary>
    /// OffsetSet only changes the live offsets; this copies them into a new objective settings
    /// record and persists it, so they survive a restart.
    /// </summary>
    public string? SaveCameraOffset()
    {
        lock (ObjectLock)
        {
            ObjectiveSettings = ObjectiveSettings with { OffsetX = ObjectiveOffsetX, OffsetY = ObjectiveOffsetY };
            return Services.SettingsManager.SaveObjectiveSettings(Name, ObjectiveSettings);
        }
    }

    /// <summary>
    /// A failed temperature read does not stop the AOI refresh or the stage update: the temperature
    /// becomes null, the remaining steps still run, and the read error is returned at the end.
    /// </summary>
    protected override string? Update()
    {
        string? error = base.Update();
        if (error is not null) return error;

        error = Driver.ReadSensorTemperature(out double sensorTemperature);
        if (error is null)
        {
            SensorTemperature = sensorTemperature;
        }
        else
        {
            SensorTemperature = null;
        }

        AOIOffsetX = Driver.AOIOffsetX;
        AOIOffsetY = Driver.AOIOffsetY;
        AOIWidth = Driver.AOIWidth;
        AOIHeight = Driver.AOIHeight;

        // Gives the stage the current AOI and voxel size; with no stage the call is skipped.
        UpdateStageCameraInfo();

        return error;
    }

    private void InitializeCameraSettings(CameraUserSettings cameraSettings)
    {
        cameraSettings.AOIWidth = SensorWidth;
        cameraSettings.AOIHeight = SensorHeight;
    }
    private void UpdateStageCameraInfo()
    {
        _stageXYZDevice?.UpdateCameraInfo(AOIWidth, AOIHeight, VoxelXYSize);
    }
    /// <summary>
    /// Null view options asks the driver for any suitable identifier; a null result disables Jetraw
    /// use for this connection.
    /// </summary>
    private void CheckJetrawIdentifier()
    {
        string? identifier = Driver.GetJetrawIdentifier(_jetrawIdentifiers, null);
        CanUseJetraw = identifier is not null;
    }

    /// <summary>
    /// After the base connection the current AOI is mirrored from the driver, then the camera and
    /// storage settings named in the active device user settings are re-applied through SetTask.
    /// </summary>
    protected override string? ConnectTask()
    {
        string? error = base.ConnectTask();
        if (error is not null) return error;

        CheckJetrawIdentifier();

        AOIOffsetX = Driver.AOIOffsetX;
        AOIOffsetY = Driver.AOIOffsetY;
        AOIWidth = Driver.AOIWidth;
        AOIHeight = Driver.AOIHeight;

        string cameraSettings, storageSettings;
        // The names are copied under the lock, and SetTask takes the lock again to resolve them.
        lock (ObjectLock)
        {
            cameraSettings = _activeDeviceUserSettings.CameraSettings;
            storageSettings = _activeDeviceUserSettings.StorageSettings;
        }
        return SetTask(cameraSettings, storageSettings);
    }

    /// <summary>
    /// The shared result object is how AcquireTask reports its start to this method; it is filled
    /// in on the device task while this thread waits.
    /// </summary>
    public DeviceTaskResult AcquireStart(AcquisitionParameters parameters, AcquisitionContext context,
        CancellationToken cancellationToken = default, bool canSave = true)
    {
        var result = new AcquireStartResult();

        DeviceTaskResult returnResult = BeginInvokeTask(() => AcquireTask(parameters, context, cancellationToken, canSave, result), "Acquire",
            null, DeviceTaskOptions.None);
        // A failure to queue the task is returned at once, without waiting on the start signal.
        if (returnResult.Error is not null)
        {
            return returnResult;
        }

        // Blocks only until AcquireTask has initialized the driver or failed its voxel check. The
        // frames themselves keep coming in on the device task after this returns, so a null error
        // here means the acquisition started, not that it finished. A task the device thread
        // skips (device not Ready) never signals: once the device is idle without the signal,
        // its error is returned.
        while (!result.AcquireStartFinished.Wait(100))
        {
            if (!IsTaskRunning && !result.AcquireStartFinished.IsSet) return WaitReady(0);
        }

        // Holds the voxel-check error or the driver initialization error; null means frames have
        // started, not that the acquisition finished.
        return new DeviceTaskResult(result.Error, null);
    }

    /// <summary>
    /// Error is written before AcquireStartFinished is set, so the caller reads a complete value
    /// once the wait succeeds.
    /// </summary>
    private class AcquireStartResult()
    {
        public string? Error { get; set; }
        public ManualResetEventSlim AcquireStartFinished { get; } = new();
    }
    
    private string? AcquireTask(
        AcquisitionParameters parameters,
        AcquisitionContext context,
        CancellationToken cancellationToken,
        bool canSave,
        AcquireStartResult? acquireStartResult = null)
    {
        // Checked first because the voxel size goes into the metadata; this path sets the start
        // signal itself so AcquireStart does not wait for the task to end.
        if (VoxelXYSize is null)
        {
            const string voxelError = "Cannot acquire image. The voxel size in XY is not available.";
            if (acquireStartResult is not null)
            {
                acquireStartResult.Error = voxelError;
                acquireStartResult.AcquireStartFinished.Set();
            }
            return voxelError;
        }

        // Display reset runs before the driver is touched and records this context for the next
        // acquisition.
        CheckDisplayReset(parameters, context);
        CheckCameraUsed(parameters, out bool camera1, out bool camera2);

        string? error = Driver.AcquireInitialize(camera1, camera2);
        // The result is filled in and signalled before the error check. This way AcquireStart is
        // released whether driver initialization succeeded or failed. Any early return before this
        // point should also set the event, or the caller is released only once the task has ended.
        if(acquireStartResult is not null)
        {
            acquireStartResult.Error = error;
            acquireStartResult.AcquireStartFinished.Set();
        }
        if (error is not null)
        {
            return error;
        }

        // Pyramids are requested only when pyramid saving is enabled; histograms and TIFF offsets
        // are always requested from the writer.
        ImmutableArray<string>.Builder optionalData = ImmutableArray.CreateBuilder<string>();
        if (StorageSavePyramid)
        {
            optionalData.Add("Pyramids");
        }
        optionalData.Add("Histograms");
        optionalData.Add("TiffOffsets");

        // With both views set this gives 2 and View1And2; with only View1, 1 and View1; with
        // neither set, 0 views and View2.
        int views = 0;
        if (parameters.View1) views++;
        if (parameters.View2) views++;

        ViewOptions viewOptions = parameters.View1 && parameters.View2 ? ViewOptions.View1And2 
            : parameters.View1 ? ViewOptions.View1 : ViewOptions.View2;

        // Defaults to 1 when no stage was supplied.
        int zStackDirection = 1;
        if (_stageXYZDevice is not null)
        {
            zStackDirection = _stageXYZDevice.ZStackDirection;
        }

        // Flattens the channel sequence, so [[0,2],[1]] gives [0,2,1]; with ChannelCount 4 the
        // flags become [true,true,true,false]. A channel index at or above ChannelCount throws
        // from the list indexer.
        IImmutableList<int> channelsUsed = ImmutableList.Create(parameters.ChannelSequence.SelectMany(c => c).ToArray());
        List<bool> channelIsAvailable = Enumerable.Repeat(false, parameters.ChannelCount).ToList();
        foreach (int ch in channelsUsed)
        {
            channelIsAvailable[ch] = true;
        }

        // With one view and two stored factors, only the factor of the active view is kept, index
        // 0 for View1 and 1 for View2; in every other case the stored list, possibly null, is used
        // unchanged.
        IImmutableList<Quad2D>? correctionFactors = _objectiveBlockComponent!.ShadingCorrectionFactors;
        if (views == 1)
        {
            if (_objectiveBlockComponent.ShadingCorrectionFactors?.Count == 2)
            {
                if (parameters.View1)
                {
                    Quad2D[] singleView = [_objectiveBlockComponent.ShadingCorrectionFactors[0]];
                    correctionFactors = ImmutableList.Create(singleView);
                }
                else
                {
                    Quad2D[] singleView = [_objectiveBlockComponent.ShadingCorrectionFactors[1]];
                    correctionFactors = ImmutableList.Create(singleView);
                }
            }
        }

        // Width and height come from the driver's current AOI, not the sensor, and one plane is
        // recorded per frame.
        ImageSize imageSize = new()
        {
            Width = Driver.AOIWidth,
            Height = Driver.AOIHeight,
            TimePoints = parameters.TimePoint,
            Planes = parameters.FrameCount,
            Channels = parameters.ChannelCount,
            Views = views,
            Tiles = parameters.TileCount,
            BytesPerPixel = BytesPerPixel
        };

        double? magnification = _objectiveBlockComponent.DetectionMagnification;
        double? na = _objectiveBlockComponent.DetectionNumericalAperture;
        double? refractiveIndex = _objectiveBlockComponent.RefractiveIndex;
        string? immersionMedium = _objectiveBlockComponent.ActiveCurrentImmersionMedium;
        if (magnification is null || na is null || refractiveIndex is null || immersionMedium is null)
        {
            return "Cannot acquire image. The objective settings are not available.";
        }

        // Identifier for the views actually in use; null means the data is written without Jetraw.
        string? jetrawIdentifier = Driver.GetJetrawIdentifier(_jetrawIdentifiers, viewOptions);

        ObjectiveSettings objectiveSettings = new()
        {
            Objective = _objectiveBlockComponent.Objective,
            IsMultiImmersion = _objectiveBlockComponent.IsMultiImmersion,
            Magnification = magnification.Value,
            NumericalAperture = na.Value,
            ImmersionMedium = immersionMedium,
            RefractiveIndex = refractiveIndex.Value
        }; 

        // X and Y voxel sizes are the same value, since both come from VoxelXYSize.
        ImageMetadata imageInfo = new()
        {
            TimePoint = parameters.TimePoint,
            SettingsProfile = parameters.SettingsProfile,
            Position = parameters.Position,
            TileId = parameters.TileId,
            AcquisitionDateTime = parameters.AcquisitionDateTime,
            TimeDelta = parameters.TimeDelta,
            TimeInterval = parameters.TimeInterval,
            VoxelXSize = VoxelXYSize.Value,
            VoxelYSize = VoxelXYSize.Value,
            VoxelZSize = parameters.VoxelSizeZ,
            Coordinates = parameters.Coordinates,
            ZStackDirection = zStackDirection,
            ImageSize = imageSize, 
            HasContiguousTiles = false,
            ChannelNames = parameters.ChannelNames,
            ChannelColors = parameters.ChannelColors,
            IsChannelAvailable = ImmutableList.Create(channelIsAvailable.ToArray()),
            DarkOffset = DeviceSettings.DarkOffset,
            ShadingCorrectionFactors = correctionFactors,
            ObjectiveSettings = objectiveSettings,
            JetrawIdentifier = jetrawIdentifier,
            CompanyName = CompanyName,
            SoftwareName = SoftwareName,
            SoftwareVersion = SoftwareVersion
        };

        // Project saving is turned off for photomanipulation images, which also suppresses the
        // max-projection saves below.
        bool saveProject = StorageProject;
        if (imageInfo.IsPhotomanipulation)
        {
            saveProject = false;
        }

        Buffer.Initialize(imageInfo, context.IsFirstImage, context.Mode == AcquisitionContext.AcquisitionMode.Live, 
            saveProject, StorageSavePyramid);

        // Saving happens only when the caller allows it and the storage settings enable autosave.
        bool storageAutosave = StorageAutosave;
        bool saveActive = canSave && storageAutosave;
        TaskRunner? saverRunner = null;
        // The finally block disposes the saver runner whether acquisition returns, fails or
        // throws.
        try
        {
            if (saveActive)
            {
                if (parameters.ImageWriter is null)
                {
                    // Unlike the other failures this throws instead of returning a message, and
                    // the exception leaves AcquireTask.
                    throw new Exception("Writer is not set.");
                }

                // The writer is prepared and its task runner started before Driver.Acquire, so
                // saving runs alongside frame acquisition.
                error = parameters.ImageWriter.InitializeWriting(Buffer, parameters.TimePoint,
                    parameters.SettingsProfile, parameters.Position, channelsUsed, optionalData.ToImmutable(),
                    null, false);
                if (error is not null) return "Failed to initialize image writer: " + error;

                saverRunner = new TaskRunner("Image saver", parameters.ImageWriter.Tasks, Services, TaskPriority.High);
                saverRunner.Start();
            }

            // The provider and viewer are switched only on the first image of an acquisition;
            // later images reuse them.
            CheckImageProvider(context, StorageFormat, parameters.ExperimentDirectory, saveActive, imageInfo.IsPhotomanipulation);

            error = Driver.Acquire(parameters.FrameCount, parameters.ChannelSequence, Buffer,
                parameters.View1, parameters.View2, parameters.CameraSequence, cancellationToken);
            // The saver is waited on only after a successful acquisition; after a driver error it
            // is disposed without waiting.
            if (saveActive && error is null)
            {
                saverRunner?.WaitForCompletion(-1, cancellationToken);
            }
        }
        finally
        {
            saverRunner?.Dispose();
        }

        // Cancellation takes precedence over any driver or saver error and is reported as success.
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        if (error is not null) return error;
        if (saverRunner?.Error is not null)
        {
            return saverRunner.Error;
        }

        // Each max projection is taken from the buffer's optional data and written in turn with
        // its own runner; the first error or a cancellation stops the remaining projections.
        if (saveActive && saveProject)
        {
            foreach (string key in MaxProjectionUtils.MaxProjectionKeys)
            {
                IImageBuffer? projection = Buffer.GetOptionalData(key) as IImageBuffer;
                error = parameters.ImageWriter!.InitializeWriting(projection, parameters.TimePoint,
                    parameters.SettingsProfile, parameters.Position, channelsUsed, optionalData.ToImmutable(),
                    key, false);
                if (error is not null) return "Failed to initialize image writer: " + error;

                using TaskRunner projectionSaverRunner = new($"Max projection saver for {key}", parameters.ImageWriter!.Tasks, Services, TaskPriority.High);
                projectionSaverRunner.Start();
                projectionSaverRunner.WaitForCompletion(-1, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
                if (projectionSaverRunner.Error is not null)
                {
                    return projectionSaverRunner.Error;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Acts only on the first image of an acquisition that follows an earlier one. Live followed by
    /// live resets only the channel colour cache; any other pair, such as live then a Z-stack,
    /// resets all channel display settings, and any non-live acquisition also moves each display
    /// back to the default dataset position.
    /// </summary>
    private void CheckDisplayReset(AcquisitionParameters parameters, AcquisitionContext context)
    {
        if (_previousAcquisitionContext is not null && context.IsFirstImage)
        {
            bool resetDisplaySettings = context.Mode != AcquisitionContext.AcquisitionMode.Live
                || _previousAcquisitionContext?.Mode != AcquisitionContext.AcquisitionMode.Live;
            foreach (ImageDisplay display in ImageViewer.Displays)
            {
                if (resetDisplaySettings)
                {
                    display.ResetChannelDisplaySettingsCache();
                }
                else
                {
                    display.ResetChannelColorCache();
                }

                if (context.Mode != AcquisitionContext.AcquisitionMode.Live)
                {
                    display.DatasetPosition = ImageDisplay.DefaultDatasetPosition;
                }
            }
        }

        _previousAcquisitionContext = context;
    }
    /// <summary>
    /// With View2 set, the cameras follow the views directly; otherwise they are taken from the
    /// camera sequence, where 0 selects camera 1 and 1 selects camera 2 and other values are
    /// ignored. View1 alone with sequence [[0],[1]] therefore enables both cameras.
    /// </summary>
    private void CheckCameraUsed(AcquisitionParameters parameters, out bool camera1, out bool camera2)
    {
        camera1 = false;
        camera2 = false;
        if(parameters.View2 == true)
        {
            camera1 = parameters.View1;
            camera2 = parameters.View2;
        }
        else
        {
            foreach (IImmutableList<int> cameras in parameters.CameraSequence)
            {
                foreach (int camera in cameras)
                {
                    if (camera == 0)
                    {
                        camera1 = true;
                    }
                    if (camera == 1)
                    {
                        camera2 = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A reader is attached only when saving is active and the image is not a photomanipulation, so
    /// the provider can also reach data already written to disk; otherwise it serves the buffer
    /// alone.
    /// </summary>
    private void CheckImageProvider(AcquisitionContext context, ImageFormat format, string experimentDirectory,
        bool saveActive, bool isPhotoman)
    {
        if (context.IsFirstImage == false)
        {
             return;
        }

        IImageReader? reader = null;
        if (saveActive && !isPhotoman)
        {
            reader = ImageReaderUtils.GetReader(format);
            reader?.InitializeReading(experimentDirectory, false, Services.LogManager, null, Buffer);
        }

        ImageProvider = new ImageBufferAwareProvider(Buffer, reader);
        ImageViewer.SetAllDisplayProvider(ImageProvider);
    }

    public DeviceTaskResult Set(string? cameraSettings, string? storageSettings)
    {
        return InvokeTask(() => SetTask(cameraSettings, storageSettings), "Set", null, DeviceTaskOptions.None);
    }

    /// <summary>
    /// Both names must resolve in the active lists before anything changes; a missing one returns
    /// an error and leaves every property as it was.
    /// </summary>
    private string? SetTask(string? cameraSettings, string? storageSettings)
    {
        int offsetX;
        int offsetY;
        string? error;

        lock (ObjectLock)
        {
            CameraUserSettings? cameraSettingsObject = _activeCameraSettings.GetItem(cameraSettings);
            if (cameraSettingsObject is null)
            {
                return "Camera settings '" + cameraSettings + "' does not exit.";
            }
            StorageUserSettings? storageSettingsObject = _activeStorageSettings.GetItem(storageSettings);
            if (storageSettingsObject is null)
            {
                return "Storage settings '" + storageSettings + "' does not exit.";
            }

            StoragePath = storageSettingsObject.Path;
            StorageFormat = storageSettingsObject.Format;
            StorageCompression = storageSettingsObject.Compression;
            StorageProject = storageSettingsObject.Project;
            StorageAutosave = storageSettingsObject.Autosave;
            StorageSavePyramid = storageSettingsObject.SavePyramid;

            CurrentCameraSettings = cameraSettings;
            CurrentStorageSettings = storageSettings;
            // The names go into the pending device user settings, so while frozen ConnectTask
            // keeps reading the previous names from the active clone.
            _pendingDeviceUserSettings!.CameraSettings = cameraSettings;
            _pendingDeviceUserSettings.StorageSettings = storageSettings;

            // Kept so OffsetSet can re-apply the same requested size with new offsets.
            _requestedAOIWidth = cameraSettingsObject.AOIWidth;
            _requestedAOIHeight = cameraSettingsObject.AOIHeight;
            offsetX = ObjectiveOffsetX;
            offsetY = ObjectiveOffsetY;
        }

        // Called outside the lock; the driver may adjust the AOI, and Update then reads back the
        // values it actually uses.
        error = Driver.SetAOI(_requestedAOIWidth, _requestedAOIHeight, offsetX, offsetY);
        if (error is not null) return error;

        return Update();
    }

    public DeviceTaskResult OffsetSet(int offsetX, int offsetY)
    {
        return InvokeTask(() => DeviceOffsetSet(offsetX, offsetY), "OffsetSet", null, DeviceTaskOptions.None);
    }

    /// <summary>
    /// Reuses the size from the last SetTask; the new offsets are stored only when the driver
    /// accepts them, and persist only after SaveCameraOffset.
    /// </summary>
    private string? DeviceOffsetSet(int offsetX, int offsetY)
    {
        string? error = Driver.SetAOI(_requestedAOIWidth, _requestedAOIHeight, offsetX, offsetY);
        if (error is not null) return error;

        ObjectiveOffsetX = offsetX;
        ObjectiveOffsetY = offsetY;

        return Update();
    }

    private string? _currentCameraSettings = null;
    private string? _currentStorageSettings = null;
    /// <summary>
    /// Size requested by the last applied camera settings, as opposed to the AOI properties, which
    /// mirror what the driver reports.
    /// </summary>
    private int _requestedAOIWidth = 0;
    private int _requestedAOIHeight = 0;
    /// <summary>
    /// Active and pending alias the same objects unless frozen; the active ones are read by
    /// SetTask, ConnectTask and SaveUserSettings, the pending ones receive edits.
    /// </summary>
    private CameraDeviceUserSettings? _activeDeviceUserSettings = null;
    private CameraDeviceUserSettings? _pendingDeviceUserSettings = null;
    private IImageProvider? _imageProvider = null;
    private UserSettingsList<CameraUserSettings>? _activeCameraSettings = null;
    private readonly UserSettingsList<CameraUserSettings> _pendingCameraSettings;
    private UserSettingsList<StorageUserSettings>? _activeStorageSettings = null;
    private readonly UserSettingsList<StorageUserSettings> _pendingStorageSettings;
    
    private double? _sensorTemperature = null;
    private int _sensorWidth = 0;
    private int _sensorHeight = 0;
    private int _aoiOffsetX = 0;
    private int _aoiOffsetY = 0;
    private int _aoiWidth = 0;
    private int _aoiHeight = 0;
    private string? _storagePath = null;
    private ImageFormat _storageFormat;
    private CompressionMethod _storageCompression;
    private bool _storageProject = false;
    private bool _storageAutosave = false;
    private bool _storageSavePyramid = false;
    private int _objectiveOffsetX = 0;
    private int _objectiveOffsetY = 0;
    private bool _canUseJetraw = false;
}
