using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using MicroscopeCommon.Services.Devices;

using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;

using StageXYZ.Services.Devices;

namespace StageXYZ.UI.VirtualHandControllerWindow {
    /// <summary>
    /// ViewModel for the virtual hand controller.
    /// </summary>
    /// <seealso cref="SoftwareCommon.UI.Core.BaseViewModel" />
    [SuppressMessage("Design", "CA1001: Supplement attributes.")]
    public class VirtualHandControllerViewModel : BaseViewModel {
        /// <summary>
        /// The steps that can be selected (in µm).
        /// </summary>
        private static readonly IImmutableList<double> AvailableSteps = [
            0.1,
            0.2,
            0.5,
            1,
            2,
            5,
            10,
            20,
            50,
            100,
            200
        ];

        /// <summary>
        /// The labels of the steps that can be selected.
        /// </summary>
        public static readonly IImmutableList<string> AvailableStepsLabels;

        /// <summary>
        /// The default step size for the XY axes.
        /// </summary>
        private const double DefaultStepXY = 20;

        /// <summary>
        /// The default step size for the Z axis.
        /// </summary>
        private const double DefaultStepZ = 5;

        /// <summary>
        /// The key for adding/removing from the disabling the move commands that are not valid.
        /// </summary>
        private const string PositionValidSource = "PositionValidCheck";

        /// <summary>
        /// The key for adding/removing from the disabling the move commands if the device is not inactive.
        /// </summary>
        private const string DeviceReadySource = "DeviceReadyCheck";

        /// <summary>
        /// The stage device.
        /// </summary>
        private readonly StageXYZDevice _stageDevice;

        /// <summary>
        /// Backing field for <see cref="StepSizeXLabel"/>.
        /// </summary>
        private string _stepSizeXLabel;

        /// <summary>
        /// Backing field for <see cref="StepSizeYLabel"/>.
        /// </summary>
        private string _stepSizeYLabel;

        /// <summary>
        /// Backing field for <see cref="StepSizeZLabel"/>.
        /// </summary>
        private string _stepSizeZLabel;

        /// <summary>
        /// The last known stage position.
        /// </summary>
        private Tuple<double, double, double>? _stagePosition;

        /// <summary>
        /// Whether the move commands need to be checked again.
        /// </summary>
        /// <remarks>Start as true so we always check at the beginning.</remarks>
        private bool _needToCheckPosition = true;

        /// <summary>
        /// Initializes the <see cref="VirtualHandControllerViewModel"/> class.
        /// </summary>
        static VirtualHandControllerViewModel() {
            // The labels are built from the step values in the same order, so a label's index is
            // its step's index, and GetStepFromLabel relies on that pairing.
            var builder = ImmutableArray.CreateBuilder<string>(AvailableSteps.Count);
            foreach (var step in AvailableSteps) {
                builder.Add($"{step}µm");
            }

            AvailableStepsLabels = builder.ToImmutable();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualHandControllerViewModel"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public VirtualHandControllerViewModel(StageXYZDevice device) {
            _stageDevice = device;

            // The defaults must be members of AvailableSteps; otherwise IndexOf returns -1 and
            // indexing the labels throws in the constructor.
            int indexXY = AvailableSteps.IndexOf(DefaultStepXY);
            var defaultLabelXY = AvailableStepsLabels[indexXY];
            int indexZ = AvailableSteps.IndexOf(DefaultStepZ);
            var defaultLabelZ = AvailableStepsLabels[indexZ];

            // Setting the labels through their setters also fills the numeric step sizes and flags
            // a recheck of the move commands.
            StepSizeXLabel = defaultLabelXY;
            StepSizeYLabel = defaultLabelXY;
            StepSizeZLabel = defaultLabelZ;

            MoveXDecreaseCommand = new ViewModelCommand(MoveXDecrease);
            MoveXIncreaseCommand = new ViewModelCommand(MoveXIncrease);
            MoveYDecreaseCommand = new ViewModelCommand(MoveYDecrease);
            MoveYIncreaseCommand = new ViewModelCommand(MoveYIncrease);
            MoveZDecreaseCommand = new ViewModelCommand(MoveZDecrease);
            MoveZIncreaseCommand = new ViewModelCommand(MoveZIncrease);
        }

        /// <summary>
        /// Gets or sets the amount to move in X.
        /// </summary>
        private double StepSizeX { get; set; }

        /// <summary>
        /// Gets or sets the amount to move in Y.
        /// </summary>
        private double StepSizeY { get; set; }

        /// <summary>
        /// Gets or sets the amount to move in Z.
        /// </summary>
        private double StepSizeZ { get; set; }

        /// <summary>
        /// Gets or sets the current step label for X movement.
        /// </summary>
        public string StepSizeXLabel {
            get => _stepSizeXLabel;
            set {
                if (_stepSizeXLabel == value) {
                    return;
                }

                SetProperty(ref _stepSizeXLabel, value);
                // Update real step size
                StepSizeX = GetStepFromLabel(value);
                // Ask to recheck move commands.
                _needToCheckPosition = true;
            }
        }

        /// <summary>
        /// Gets or sets the current step label for Y movement.
        /// </summary>
        public string StepSizeYLabel {
            get => _stepSizeYLabel;
            set {
                if (_stepSizeYLabel == value) {
                    return;
                }

                SetProperty(ref _stepSizeYLabel, value);
                StepSizeY = GetStepFromLabel(value);
                _needToCheckPosition = true;
            }
        }

        /// <summary>
        /// Gets or sets the current step label for Z movement.
        /// </summary>
        public string StepSizeZLabel {
            get => _stepSizeZLabel;
            set {
                if (_stepSizeZLabel == value) {
                    return;
                }

                SetProperty(ref _stepSizeZLabel, value);
                StepSizeZ = GetStepFromLabel(value);
                _needToCheckPosition = true;
            }
        }

        /// <summary>
        /// Gets the command that decrease the X position.
        /// </summary>
        public ViewModelCommand MoveXDecreaseCommand { get; }

        /// <summary>
        /// Gets the command that increase the X position.
        /// </summary>
        public ViewModelCommand MoveXIncreaseCommand { get; }

        /// <summary>
        /// Gets the command that decrease the Y position.
        /// </summary>
        public ViewModelCommand MoveYDecreaseCommand { get; }

        /// <summary>
        /// Gets the command that increase the Y position.
        /// </summary>
        public ViewModelCommand MoveYIncreaseCommand { get; }

        /// <summary>
        /// Gets the command that decrease the Z position.
        /// </summary>
        public ViewModelCommand MoveZDecreaseCommand { get; }

        /// <summary>
        /// Gets the command that increase the Z position.
        /// </summary>
        public ViewModelCommand MoveZIncreaseCommand { get; }

        /// <summary>
        /// Updates the properties from the device values.
        /// </summary>
        public void Update() {

            // Check if position changed.
            Tuple<double, double, double>? stagePosition = null;
            // A position counts as known only when all three axes report a value; if any axis is
            // null, all move commands are disabled.
            if (_stageDevice.CurrentPositionX is not null && _stageDevice.CurrentPositionY is not null ) {
                if (_stageDevice.CurrentPositionZ is not null) {
                    stagePosition = Tuple.Create(_stageDevice.CurrentPositionX.Value, _stageDevice.CurrentPositionY.Value, _stageDevice.CurrentPositionZ.Value);
                }
            }
            // This is also true when the old or new position is null, so moving between known and
            // unknown positions also triggers a recheck.
            if ((_stagePosition?.Equals(stagePosition)) != true) {
                _stagePosition = stagePosition;
                _needToCheckPosition = true;
            }

            if (_needToCheckPosition) {
                // Clear this flag first, in this way we don't check every time if there was a change that arrived
                // after the checks.
                _needToCheckPosition = false;
                if (stagePosition is null) {
                    // Disabling under a named source lets other sources, such as the device-ready
                    // key, disable the commands separately; a command is enabled only when no
                    // source disables it.
                    MoveXDecreaseCommand.Disable(PositionValidSource);
                    MoveXIncreaseCommand.Disable(PositionValidSource);
                    MoveYDecreaseCommand.Disable(PositionValidSource);
                    MoveYIncreaseCommand.Disable(PositionValidSource);
                    MoveZDecreaseCommand.Disable(PositionValidSource);
                    MoveZIncreaseCommand.Disable(PositionValidSource);
                } else {
                    // Check if command will be enabled.
                    (var x, var y, var z) = stagePosition;
                    // DecX
                    _stageDevice.ComputePositionWithOffset(ref x, ref y, ref z, StepSizeX, StepSizeY, StepSizeZ);
                    // IncX
                    (var x2, var y2, var z2) = stagePosition;
                    // The increase target uses −step, the mirror of the decrease case. Only the
                    // matching axis of each result is checked below.
                    _stageDevice.ComputePositionWithOffset(ref x2, ref y2, ref z2, -StepSizeX, -StepSizeY, -StepSizeZ);

                    // X command enable
                    if (_stageDevice.ValidatePositionX(x) is null) {
                        MoveXDecreaseCommand.Enable(PositionValidSource);
                    } else {
                        MoveXDecreaseCommand.Disable(PositionValidSource);
                    }

                    if (_stageDevice.ValidatePositionX(x2) is null) {
                        MoveXIncreaseCommand.Enable(PositionValidSource);
                    } else {
                        MoveXIncreaseCommand.Disable(PositionValidSource);
                    }

                    // Y command enable
                    if (_stageDevice.ValidatePositionY(y) is null) {
                        MoveYDecreaseCommand.Enable(PositionValidSource);
                    } else {
                        MoveYDecreaseCommand.Disable(PositionValidSource);
                    }

                    if (_stageDevice.ValidatePositionY(y2) is null) {
                        MoveYIncreaseCommand.Enable(PositionValidSource);
                    } else {
                        MoveYIncreaseCommand.Disable(PositionValidSource);
                    }

                    // Z command enable
                    if (_stageDevice.ValidatePositionZ(z) is null) {
                        MoveZDecreaseCommand.Enable(PositionValidSource);
                    } else {
                        MoveZDecreaseCommand.Disable(PositionValidSource);
                    }

                    if (_stageDevice.ValidatePositionZ(z2) is null) {
                        MoveZIncreaseCommand.Enable(PositionValidSource);
                    } else {
                        MoveZIncreaseCommand.Disable(PositionValidSource);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the X axis of -<see cref="StepSizeX"/>.
        /// </summary>
        private void MoveXDecrease() {
            Move(-StepSizeX, 0, 0);
        }

        /// <summary>
        /// Moves the X axis of +<see cref="StepSizeX"/>.
        /// </summary>
        private void MoveXIncrease() {
            Move(StepSizeX, 0, 0);
        }

        /// <summary>
        /// Moves the Y axis of -<see cref="StepSizeY"/>.
        /// </summary>
        private void MoveYDecrease() {
            Move(0, -StepSizeY, 0);
        }

        /// <summary>
        /// Moves the Y axis of +<see cref="StepSizeY"/>.
        /// </summary>
        private void MoveYIncrease() {
            Move(0, StepSizeY, 0);
        }

        /// <summary>
        /// Moves the Z axis of -<see cref="StepSizeZ"/>.
        /// </summary>
        private void MoveZDecrease() {
            Move(0, 0, -StepSizeZ);
        }

        /// <summary>
        /// Moves the Z axis of <see cref="StepSizeZ"/>.
        /// </summary>
        private void MoveZIncrease() {
            Move(0, 0, StepSizeZ);
        }

        /// <summary>
        /// Moves the stage by the indicated amount.
        /// Does nothing if device is not inactive or the move would cause a out of bounds position.
        /// </summary>
        /// <param name="dx">The distance to move in the X axis.</param>
        /// <param name="dy">The distance to move in the Y axis.</param>
        /// <param name="dz">The distance to move in the Z axis.</param>
        private void Move(double dx, double dy, double dz) {
            // With no known position there is no reference point for a relative step, so the click
            // is ignored.
            if (_stagePosition is null) {
                return;
            }

            // A move is issued only while the device is Ready, so clicks during an ongoing move
            // are dropped and never queued.
            if (_stageDevice.DeviceStatus != DeviceStatus.Ready) {
                return;
            }

            (var x, var y, var z) = _stagePosition;
            // The offset is negated before the device applies it, the same convention the enable
            // checks in Update use, so the target reached here is the one that was validated.
            _stageDevice.ComputePositionWithOffset(ref x, ref y, ref z, -dx, -dy, -dz);

            // This moves to an absolute target computed from the last polled position, so a step
            // is measured from where the stage was at the last update.
            _stageDevice.BeginMoveTo(new Vector3D(x, y, z));
        }

        /// <summary>
        /// Gets the size of the step from label.
        /// </summary>
        /// <param name="label">The label.</param>
        /// <returns>The step size (in µm).</returns>
        private double GetStepFromLabel(string label) {
            // Labels that are not in the list give -1 and throw; only entries from
            // AvailableStepsLabels are valid values.
            int index = AvailableStepsLabels.IndexOf(label);
            return AvailableSteps[index];
        }
    }
}
