using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;

using SoftwareCommon.Serializer;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;

using StageXYZ.Models.Settings;
using StageXYZ.Services;
using StageXYZ.Services.Devices;
using StageXYZ.UI.PositionSettings;

#pragma warning disable CA1812 // Unused class.
#pragma warning disable CA1863 // Could be set to "CompositeFormat".

namespace StageXYZ.UI {
    /// <summary>
    /// ViewModel for the StageXYZDevice.
    /// </summary>
    /// <seealso cref="MicroscopeCommon.UI.Core.DeviceViewModel" />
    [SuppressMessage("Design", "CA1001: Supplement attributes")]
    public class StageXYZViewModel : DeviceViewModel {
        /// <summary>
        /// The settings conversion manager for the  <see cref="PositionSettingsListBox" />.
        /// </summary>
        private static readonly UserSettingsConversionManager PositionSettingsConversionManager = new([
            new UserSettingsListConverterV2_2_0_0()
        ]);

        /// <summary>
        /// The settings conversion manager for the  <see cref="ZStackSettingsListBox" />.
        /// </summary>
        private static readonly UserSettingsConversionManager ZStackSettingsConversionManager = new([
            new UserSettingsListConverterV2_2_0_0()
        ]);

        /// <summary>
        /// The StageXYZ device.
        /// </summary>
        private readonly StageXYZDevice _stageXYZDevice;

        /// <summary>
        /// Backing field for <see cref="CurrentPositionX"/>.
        /// </summary>
        private double? _currentPositionX;

        /// <summary>
        /// Backing field for <see cref="CurrentPositionY"/>.
        /// </summary>
        private double? _currentPositionY;

        /// <summary>
        /// Backing field for <see cref="CurrentPositionZ"/>.
        /// </summary>
        private double? _currentPositionZ;

        /// <summary>
        /// Backing field for <see cref="CurrentSpeedX"/>.
        /// </summary>
        private double? _currentSpeedX;

        /// <summary>
        /// Backing field for <see cref="CurrentSpeedY"/>.
        /// </summary>
        private double? _currentSpeedY;

        /// <summary>
        /// Backing field for <see cref="CurrentSpeedZ"/>.
        /// </summary>
        private double? _currentSpeedZ;

        /// <summary>
        /// Backing field for <see cref="CurrentPosition"/>.
        /// </summary>
        private string _currentPosition = "Undefined";

        /// <summary>
        /// Backing field for <see cref="CurrentZStack"/>.
        /// </summary>
        private string _currentZStack = "N/A";

        /// <summary>
        /// Backing field for <see cref="CurrentPlane"/>.
        /// </summary>
        private string _currentPlane = "N/A";

        /// <summary>
        /// Backing field for <see cref="MinTileOverlap"/>.
        /// </summary>
        private double _minTileOverlap;

        /// <summary>
        /// Backing field for <see cref="CanEditMinTileOverlap"/>.
        /// </summary>
        private bool _canEditMinTileOverlap;

        /// <summary>
        /// Initializes a new instance of the <see cref="StageXYZViewModel"/> class.
        /// </summary>
        /// <param name="stageXYZDevice">The StageXYZ device.</param>
        /// <param name="services">The services to initialize <see cref="SoftwareCommon.UI.Core.BaseViewModel.Services" />.</param>
        public StageXYZViewModel(StageXYZDevice stageXYZDevice, MicroscopeAppServices services) : base(stageXYZDevice, services) {
            // The device is kept here as its concrete type because the base class holds it only as
            // a generic device, and the move, speed and overlap calls need the stage members.
            _stageXYZDevice = stageXYZDevice;
            // Both lists share one converter setup, but each has its own static manager so that
            // their saved settings convert independently.
            PositionSettingsListBox = new(stageXYZDevice.PositionSettings, stageXYZDevice, services, PositionSettingsConversionManager);
            ZStackSettingsListBox = new(stageXYZDevice.ZStackSettings, services, ZStackSettingsConversionManager);
            MoveTopCommand = new ViewModelCommand(MoveTop);
            MoveCenterCommand = new ViewModelCommand(MoveCenter);
            MoveBottomCommand = new ViewModelCommand(MoveBottom);
            PlaneUpCommand = new ViewModelCommand(PlaneUp);
            PlaneDownCommand = new ViewModelCommand(PlaneDown);
            MoveLoadCommand = new ViewModelCommand(MoveLoad);
            MoveImagingCommand = new ViewModelCommand(MoveImaging);
            SetSpeedXCommand = new ViewModelCommand(SetSpeedX);
            SetSpeedYCommand = new ViewModelCommand(SetSpeedY);
            SetSpeedZCommand = new ViewModelCommand(SetSpeedZ);
            SetMinTileOverlapCommand = new ViewModelCommand(SetMinTileOverlap);
        }

        /// <summary>
        /// Gets the position settings user list.
        /// </summary>
        public PositionSettingsListBoxViewModel PositionSettingsListBox { get; }

        /// <summary>
        /// Gets the Z stack settings user list.
        /// </summary>
        public UserSettingsListBoxViewModel<ZStackUserSettings, ZStackSettingsViewModel> ZStackSettingsListBox { get; }

        /// <summary>
        /// Gets the text for X position.
        /// </summary>
        private double? CurrentPositionX {
            get => _currentPositionX;
            set {
                // The early return skips SetProperty, so no notification is raised and the text
                // property is not re-raised when the device reports the same value on every
                // update.
                if (_currentPositionX == value) {
                    return;
                }

                // SetProperty notifies only for the private double, which the view does not bind
                // to, so the formatted text property has to be raised by hand.
                SetProperty(ref _currentPositionX, value);

                // Notify for this class and all derived classes.
                OnPropertyChanged(nameof(CurrentPositionXText));
            }
        }

        /// <summary>
        /// Gets the text for X position.
        /// </summary>
        public string CurrentPositionXText => CurrentPositionX is null
            ? ""
            : $"{CurrentPositionX:0.###}";

        /// <summary>
        /// Gets the text for Y position.
        /// </summary>
        private double? CurrentPositionY {
            get => _currentPositionY;
            set {
                if (_currentPositionY == value) {
                    return;
                }

                SetProperty(ref _currentPositionY, value);

                // Notify for this class and all derived classes.
                OnPropertyChanged(nameof(CurrentPositionYText));
            }
        }

        /// <summary>
        /// Gets the text for Y position.
        /// </summary>
        public string CurrentPositionYText => CurrentPositionY is null
            ? ""
            : $"{CurrentPositionY:0.###}";

        /// <summary>
        /// Gets the text for Z position.
        /// </summary>
        private double? CurrentPositionZ {
            get => _currentPositionZ;
            set {
                if (_currentPositionZ == value) {
                    return;
                }

                SetProperty(ref _currentPositionZ, value);

                // Notify for this class and all derived classes.
                OnPropertyChanged(nameof(CurrentPositionZText));
            }
        }

        /// <summary>
        /// Gets the text for Z position.
        /// </summary>
        public string CurrentPositionZText => CurrentPositionZ is null
            ? ""
            : $"{CurrentPositionZ:0.###}";

        /// <summary>
        /// Gets the text for X speed.
        /// </summary>
        public double? CurrentSpeedX {
            get => _currentSpeedX;
            set {
                if (_currentSpeedX == value) {
                    return;
                }

                SetProperty(ref _currentSpeedX, value);
            }
        }

        /// <summary>
        /// Gets the text for Y speed.
        /// </summary>
        public double? CurrentSpeedY {
            get => _currentSpeedY;
            set {
                if (_currentSpeedY == value) {
                    return;
                }

                SetProperty(ref _currentSpeedY, value);
            }
        }

        /// <summary>
        /// Gets the text for Z speed.
        /// </summary>
        public double? CurrentSpeedZ {
            get => _currentSpeedZ;
            set {
                if (_currentSpeedZ == value) {
                    return;
                }

                SetProperty(ref _currentSpeedZ, value);
            }
        }

        /// <summary>
        /// Gets the name of the current position, or "undefined" if unknown.
        /// </summary>
        public string CurrentPosition {
            get => _currentPosition;
            set {
                if (_currentPosition == value) {
                    return;
                }

                SetProperty(ref _currentPosition, value);
            }
        }

        /// <summary>
        /// Gets the name of the current Z-stack.
        /// </summary>
        public string CurrentZStack {
            get => _currentZStack;
            set {
                if (_currentZStack == value) {
                    return;
                }

                SetProperty(ref _currentZStack, value);
            }
        }

        /// <summary>
        /// Gets the value of the current plane, or "N/A" if unknown.
        /// </summary>
        public string CurrentPlane {
            get => _currentPlane;
            set {
                if (_currentPlane == value) {
                    return;
                }

                SetProperty(ref _currentPlane, value);
            }
        }

        /// <summary>
        /// Gets the minimum tile overlap as a relative amount (0 to 1).
        /// </summary>
        public double MinTileOverlap {
            get => _minTileOverlap;
            set {
                if (_minTileOverlap == value) {
                    return;
                }

                SetProperty(ref _minTileOverlap, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the minimum tile overlap is editable.
        /// </summary>
        public bool CanEditMinTileOverlap {
            get => _canEditMinTileOverlap;
            set {
                if (_canEditMinTileOverlap == value) {
                    return;
                }

                SetProperty(ref _canEditMinTileOverlap, value);
            }
        }

        /// <summary>
        /// Gets the command that moves to the top position.
        /// </summary>
        public ViewModelCommand MoveTopCommand { get; }

        /// <summary>
        /// Gets the command that moves to the center position.
        /// </summary>
        public ViewModelCommand MoveCenterCommand { get; }

        /// <summary>
        /// Gets the command that moves to the bottom position.
        /// </summary>
        public ViewModelCommand MoveBottomCommand { get; }

        /// <summary>
        /// Gets the command that move to the next plane up.
        /// </summary>
        public ViewModelCommand PlaneUpCommand { get; }

        /// <summary>
        /// Gets the command that move to the next plane down.
        /// </summary>
        public ViewModelCommand PlaneDownCommand { get; }

        /// <summary>
        /// Gets the command that moves the stage to the load position.
        /// </summary>
        public ViewModelCommand MoveLoadCommand { get; }

        /// <summary>
        /// Gets the command that move the stage to the imaging position.
        /// </summary>
        public ViewModelCommand MoveImagingCommand { get; }

        /// <summary>
        /// Gets the command that set the speed of the X axis .
        /// </summary>
        public ViewModelCommand SetSpeedXCommand { get; }

        /// <summary>
        /// Gets the command that set the speed of the Y axis.
        /// </summary>
        public ViewModelCommand SetSpeedYCommand { get; }

        /// <summary>
        /// Gets the command that set the speed of the Z axis.
        /// </summary>
        public ViewModelCommand SetSpeedZCommand { get; }

        /// <summary>
        /// Gets the command that set the minimum tile overlap value.
        /// </summary>
        public ViewModelCommand SetMinTileOverlapCommand { get; }

        /// <inheritdoc cref="StageXYZDevice.BeginMoveTop"/>
        public void MoveTop() {
            // Top needs both a position and a Z stack; if either list has no selection the click
            // does nothing and no error is shown.
            if (PositionSettingsListBox.SelectedItem is not null && ZStackSettingsListBox.SelectedItem is not null) {
                MoveTop(PositionSettingsListBox.SelectedItem.Name, ZStackSettingsListBox.SelectedItem.Name);
            }
        }

        /// <inheritdoc cref="StageXYZDevice.BeginMoveCenter"/>
        public void MoveCenter() {
            // Centre moves to the selected position alone, with no stack or plane, so it works
            // even when no Z stack is selected.
            if (PositionSettingsListBox.SelectedItem is not null) {
                Move(PositionSettingsListBox.SelectedItem.Name);
            }
        }

        /// <inheritdoc cref="StageXYZDevice.BeginMoveBottom"/>
        public void MoveBottom() {
            if (PositionSettingsListBox.SelectedItem is not null && ZStackSettingsListBox.SelectedItem is not null) {
                MoveBottom(PositionSettingsListBox.SelectedItem.Name, ZStackSettingsListBox.SelectedItem.Name);
            }
        }

        /// <summary>
        /// Moves the stage one plane towards the plane that <see cref="StageXYZDevice.BeginMoveTop"/> goes to.
        /// </summary>
        public void PlaneUp() {
            MovePlane(_stageXYZDevice.ZStackDirection == 1 ? 1 : -1);
        }

        /// <summary>
        /// Moves the stage one plane towards the plane that <see cref="StageXYZDevice.BeginMoveBottom"/> goes to.
        /// </summary>
        public void PlaneDown() {
            MovePlane(_stageXYZDevice.ZStackDirection == 1 ? -1 : 1);
        }

        /// <summary>
        /// Moves the stage to the load position.
        /// </summary>
        public void MoveLoad() {
            // Begin methods only start the move and return at once; an error here means the move
            // was refused at the start, and errors during the move are not reported here.
            DeviceTaskResult result = _stageXYZDevice.BeginMoveLoad();
            if (result.Error is not null) {
                Services.PromptService.ShowError("MoveLoad: " + result.Error);
            }
        }

        /// <summary>
        /// Moves the stage to the imaging position.
        /// </summary>
        public void MoveImaging() {
            DeviceTaskResult result = _stageXYZDevice.BeginMoveImaging();
            if (result.Error is not null) {
                Services.PromptService.ShowError("MoveImaging: " + result.Error);
            }
        }


        /// <summary>
        /// Sets the speed of the X axis to the specified value.
        /// </summary>
        /// <param name="speed">The speed (can be anything convertible to a double).</param>
        public void SetSpeedX(object? speed) {
            double speed2;

            try {
                speed2 = Convert.ToDouble(speed);
            } catch (Exception) {
                return;
            }

            _stageXYZDevice.SetSpeedX(speed2);
        }

        /// <summary>
        /// Sets the speed of the Y axis to the specified value.
        /// </summary>
        /// <param name="speed">The speed (can be anything convertible to a double).</param>
        public void SetSpeedY(object? speed) {
            double speed2;

            try {
                speed2 = Convert.ToDouble(speed);
            } catch (Exception) {
                return;
            }

            _stageXYZDevice.SetSpeedY(speed2);
        }

        /// <summary>
        /// Sets the speed of the Z axis to the specified value.
        /// </summary>
        /// <param name="speed">The speed (can be anything convertible to a double).</param>
        public void SetSpeedZ(object? speed) {
            double speed2;

            try {
                speed2 = Convert.ToDouble(speed);
            } catch (Exception) {
                return;
            }

            _stageXYZDevice.SetSpeedZ(speed2);
        }

        /// <summary>
        /// Sets the minimum tile overlap to the specified value.
        /// </summary>
        /// <param name="minTileOverlapObject">The minimum tile overlap object.</param>
        /// <exception cref="System.ArgumentException">Invalid min tile overlap, should be a double. - minTileOverlapObject.</exception>
        public void SetMinTileOverlap(object? minTileOverlapObject) {
            double minTileOverlap;

            // Unlike the speed setters, this accepts only a boxed double. A string or an int from
            // the binding throws, and is not converted.
            if (minTileOverlapObject is double v) {
                minTileOverlap = v;
            } else {
                throw new ArgumentException("Invalid min tile overlap, should be a double.", nameof(minTileOverlapObject));
            }

            _stageXYZDevice.SetMinTileOverlap(minTileOverlap);
        }

        /// <inheritdoc/>
        public override void Update() {
            // Base state is refreshed first; the rest copies device values into properties whose
            // setters only notify on change, so calling this on every poll is cheap.
            base.Update();

            CurrentPositionX = _stageXYZDevice.CurrentPositionX;
            CurrentPositionY = _stageXYZDevice.CurrentPositionY;
            CurrentPositionZ = _stageXYZDevice.CurrentPositionZ;

            CurrentSpeedX = _stageXYZDevice.CurrentSpeedX;
            CurrentSpeedY = _stageXYZDevice.CurrentSpeedY;
            CurrentSpeedZ = _stageXYZDevice.CurrentSpeedZ;

            // Null device values are mapped to the same placeholder strings the fields start with,
            // so the display never goes blank between updates.
            CurrentPosition = _stageXYZDevice.CurrentPosition ?? "Undefined";
            CurrentZStack = _stageXYZDevice.CurrentZStack;
            CurrentPlane = _stageXYZDevice.CurrentPlane?.ToString() ?? "N/A";

            MinTileOverlap = _stageXYZDevice.MinTileOverlap;
            // Editing is allowed only while the device has not frozen the property, and this is
            // re-read on every update, so a freeze takes effect without reloading.
            CanEditMinTileOverlap = !_stageXYZDevice.IsPropertyFrozen(nameof(_stageXYZDevice.MinTileOverlap));

            // The lists are refreshed after the stage values so that their own state is read
            // against the latest device state in the same pass.
            PositionSettingsListBox.Update();
            ZStackSettingsListBox.Update();
        }

        /// <inheritdoc/>
        public override void SelectStartupSettings() {
            // FirstOrDefault leaves the selection null when a list is empty, and the move commands
            // that need that selection then do nothing.
            PositionSettingsListBox.SelectedItem = PositionSettingsListBox.Items.FirstOrDefault();
            ZStackSettingsListBox.SelectedItem = ZStackSettingsListBox.Items.FirstOrDefault();
        }

        /// <inheritdoc cref="StageXYZDevice.BeginMove(string?, string?, int?, SoftwareCommon.Models.Math.Vector3D?)"/>
        private void Move(string position, string? stack = null, int? plane = null) {
            // Stack and plane default to null, so this call form moves to the position itself and
            // does not target a focal plane.
            DeviceTaskResult result = _stageXYZDevice.BeginMove(position, stack, plane);
            if (result.Error is not null) {
                Services.PromptService.ShowError("Move: " + result.Error);
            }
        }

        /// <summary>
        /// Moves from the device's current plane by the given number of planes; with no current
        /// Z stack or plane it does nothing. The device refuses a plane past either end.
        /// </summary>
        private void MovePlane(int planes) {
            if (_stageXYZDevice.CurrentPosition is { } position && _stageXYZDevice.CurrentZStack is { } stack &&
                _stageXYZDevice.CurrentPlane is { } plane) {
                Move(position, stack, plane + planes);
            }
        }

        /// <inheritdoc cref="StageXYZDevice.BeginMoveTop"/>
        private void MoveTop(string position, string? stack) {
            var result = _stageXYZDevice.BeginMoveTop(position, stack);
            if (result.Error is not null) {
                Services.PromptService.ShowError("MoveTop: " + result.Error);
            }
        }

        /// <inheritdoc cref="StageXYZDevice.BeginMoveBottom"/>
        private void MoveBottom(string position, string? stack) {
            var result = _stageXYZDevice.BeginMoveBottom(position, stack);
            if (result.Error is not null) {
                Services.PromptService.ShowError("MoveBottom: " + result.Error);
            }
        }
    }
}
