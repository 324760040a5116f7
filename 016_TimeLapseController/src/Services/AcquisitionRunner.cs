using System.Collections.Immutable;
using System.IO;

using AcquisitionController;
using AcquisitionController.Services.Devices;

using Camera;
using Camera.Models;
using Camera.Services.Devices;

using ImageIO.Models;
using ImageIO.Services.ImageWriters;

using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;

using Photomanipulation;

using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Settings.UserSettings;

using StageXYZ;
using StageXYZ.Services.Devices;

using TimeLapseController.Models.Settings;

namespace TimeLapseController.Services;

/// <summary>
/// Runs one acquisition at the current stage position, or one photomanipulation, with the user
/// settings of every component frozen for the run. Components the settings name but the
/// microscope lacks are null; a run that needs one returns an error.
/// </summary>
public class AcquisitionRunner
{
    private readonly CameraDevice? _camera;
    private readonly AcquisitionControllerDevice? _acquisitionController;
    private readonly StageXYZDevice? _stage;
    private readonly PhotomanipulationComponent? _photomanipulation;
    private readonly IImmutableList<ISettableDevice> _emissionFilterWheels;
    private readonly string? _photomanipulationEmissionFilter;
    private readonly IImmutableList<IUserSettingsOwner> _userSettingsOwners;

    public AcquisitionRunner(TimeLapseControllerComponentSettings settings, IImmutableList<IComponent> components)
    {
        IComponent? Find(string? name) => components.FirstOrDefault(c => c.Name == name);
        ImmutableList<ISettableDevice> FindSettable(IEnumerable<string>? names) =>
            (names ?? []).Select(n => (Find(n) as IDeviceComponent)?.Device as ISettableDevice).OfType<ISettableDevice>().ToImmutableList();

        _camera = (Find(settings.CameraName) as CameraComponent)?.Device;
        _acquisitionController = (Find(settings.AcquisitionControllerName) as AcquisitionControllerComponent)?.Device;
        _stage = (Find(settings.StageXYZName) as StageXYZComponent)?.Device;
        _photomanipulation = Find(settings.PhotomanName) as PhotomanipulationComponent;
        _emissionFilterWheels = FindSettable(settings.EmissionFilterWheelsName);
        _photomanipulationEmissionFilter = settings.PhotomanipulationEmissionFilter;
        _userSettingsOwners = components.OfType<IUserSettingsOwner>().ToImmutableList();
        // A device whose SetMode is None is never set by the controller.
        SettableDevices = FindSettable(settings.SettableDevices).RemoveAll(d => d.SetMode == SetMode.None);
    }

    /// <summary>
    /// The devices set before an acquisition; the settings each one is set to are picked per run.
    /// </summary>
    public IImmutableList<ISettableDevice> SettableDevices { get; }

    public bool CanPhotomanipulate => _photomanipulation != null && _acquisitionController != null && _stage != null;

    /// <summary>
    /// Acquires the Z-stack the stage is at (all its planes, the stage then back at its plane), or
    /// one plane where the stage is not at a position's Z-stack, as one channel: the illumination
    /// and exposure presets of the acquisition controller. The camera uses its current profiles;
    /// Experiment saves as its storage settings say, into a new folder under the storage path, and
    /// Live saves nothing. Returns null on success.
    /// </summary>
    public string? Acquire(AcquisitionContext.AcquisitionMode mode, string illuminationSettings, string exposureSettings,
        IReadOnlyDictionary<ISettableDevice, string> settableDeviceSettings)
    {
        if (_camera == null || _acquisitionController == null || _stage == null)
            return "The camera, the acquisition controller or the stage is missing.";

        return RunFrozen(() => AcquireTask(mode, illuminationSettings, exposureSettings, settableDeviceSettings));
    }

    /// <summary>
    /// Scans the region assigned to the current stage position, with the emission filter wheels at
    /// the photomanipulation filter and the internal laser at the illumination preset.
    /// </summary>
    public string? Photomanipulate(string illuminationSettings)
    {
        if (!CanPhotomanipulate)
            return "Photomanipulation is not configured.";

        return RunFrozen(() =>
        {
            var coordinates = _photomanipulation!.GetActivePositionSettings(_stage!.CurrentPosition!);
            var region = _photomanipulation.GetActiveRegionSettings(coordinates?.Region!);
            if (region == null)
                return "No photomanipulation region is selected at the current stage position.";

            foreach (var wheel in _emissionFilterWheels)
            {
                var error = wheel.Set(_photomanipulationEmissionFilter!, _stage.CurrentPosition).Error;
                if (error != null) return $"{wheel.Name}: {error}";
            }

            return _acquisitionController!.Photomanipulate(illuminationSettings, region, true, 0).Error;
        });
    }

    private string? RunFrozen(Func<string?> run)
    {
        foreach (var owner in _userSettingsOwners) owner.FreezeUserSettings();
        try
        {
            return run();
        }
        finally
        {
            foreach (var owner in _userSettingsOwners) owner.UnfreezeUserSettings();
        }
    }

    private string? AcquireTask(AcquisitionContext.AcquisitionMode mode, string illuminationSettings, string exposureSettings,
        IReadOnlyDictionary<ISettableDevice, string> settableDeviceSettings)
    {
        string? position = _stage!.CurrentPosition;
        string? zStack = _stage.CurrentZStack;
        int? startPlane = _stage.CurrentPlane;

        // One position, one settings profile and one stack: every SetMode comes down to setting the
        // device once, before the stack.
        foreach (var (device, settings) in settableDeviceSettings)
        {
            var error = device.Set(settings, position).Error;
            if (error != null) return $"{device.Name}: {error}";
        }

        var positionSettings = _stage.GetActivePositions().FirstOrDefault(p => p.Name == position);
        var stack = _stage.GetActiveZStacks().FirstOrDefault(z => z.Name == zStack);
        bool isStack = positionSettings != null && stack != null;
        int planes = isStack ? _stage.GetPositionPlaneCount(positionSettings!, stack!) : 1;
        // The stack is centred on the position's Z.
        var coordinates = positionSettings != null
            ? new Vector3D(positionSettings.PositionX, positionSettings.PositionY, positionSettings.PositionZ)
            : new Vector3D(_stage.CurrentPositionX ?? 0, _stage.CurrentPositionY ?? 0, _stage.CurrentPositionZ ?? 0);

        bool view2 = _camera!.DeviceSettings.Views == 2;
        string directory = Path.Combine(_camera.StoragePath ?? "", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff"));
        var parameters = new AcquisitionParameters
        {
            FrameCount = planes,
            Position = position ?? "",
            SettingsProfile = exposureSettings,
            TimePoint = 0,
            TileId = new Vector2I(0, 0),
            TileCount = new Vector2I(1, 1),
            ChannelNames = [illuminationSettings],
            ChannelColors = [new ImageColor(255, 255, 255)],
            ChannelSequence = [ImmutableList.Create(0)],
            CameraSequence = [ImmutableList.Create(0)],
            View1 = true,
            View2 = view2,
            ExperimentDirectory = directory,
            AcquisitionDateTime = DateTime.Now,
            TimeDelta = 0,
            TimeInterval = null,
            Coordinates = coordinates,
            VoxelSizeZ = isStack ? stack!.Step : null,
            ImageWriter = new ImageWriter(directory, _camera.StorageFormat, _camera.StorageCompression)
        };

        using var cancellation = new CancellationTokenSource();
        string? runError = _camera.AcquireStart(parameters, new AcquisitionContext(mode, true), cancellation.Token,
            mode == AcquisitionContext.AcquisitionMode.Experiment).Error;
        if (runError != null) return runError;

        // The camera, armed, takes one frame per trigger: one acquisition controller sequence per
        // plane of the one channel.
        for (int plane = 1; plane <= planes && runError == null; plane++)
        {
            if (isStack) runError = _stage.MoveZ(position!, zStack!, plane).Error;
            runError ??= _acquisitionController!.Acquire(illuminationSettings, exposureSettings, true, view2).Error;
        }

        // Frames that will not come are waited for no longer: a cancelled camera acquisition ends
        // without an error and leaves the camera ready.
        if (runError != null) cancellation.Cancel();
        string? cameraError = _camera.WaitReady().Error;

        if (isStack) runError ??= _stage.MoveZ(position!, zStack!, startPlane ?? 1).Error;

        return runError ?? cameraError;
    }
}
