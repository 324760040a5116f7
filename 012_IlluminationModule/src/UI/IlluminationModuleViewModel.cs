/*
 * Mirrors an illumination device's state for the UI and turns button commands into device calls.
 * The constructor wraps the device's illumination and position-alignment settings lists in
 * list-box view models, each with its own static conversion manager, and binds eight commands to
 * private handlers. Update copies the current illumination, position and Z translation from the
 * device, then refreshes both list boxes. The four direction handlers share UpdateBaseOffset. It
 * rebuilds the device's base-offset array with the current branch's scanner values shifted,
 * rejects any result beyond ±10 V, and only then sends the array to the device. Device methods
 * signal failure by returning a non-null message, which is shown as an error prompt.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Input;
using IlluminationModule.Models;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices;
using IlluminationModule.Services.SettingsConverters;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;
using ObjectiveBlock;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.UI.UserSettings.ListBox;
using SoftwareCommon.Utilities;

namespace IlluminationModule.UI
{
    public class IlluminationModuleViewModel : DeviceViewModel
    {
        /// <summary>
        /// Static, so one instance is shared by every view model of this type. It holds the generic
        /// list converter followed by the illumination-specific converter and is handed to the
        /// illumination list box as its conversion manager.
        /// </summary>
        private static readonly UserSettingsConversionManager IlluminationSettingsConversionManager
            = new(new IUserSettingsConverter[]
            {
                new UserSettingsListConverterV2_2_0_0(),
                new IlluminationSettingsConverterV3_0_0(),
            }.ToImmutableList());

        /// <summary>
        /// Position-alignment settings get only the generic list converter, with no converter
        /// specific to their own type.
        /// </summary>
        private static readonly UserSettingsConversionManager PositionAlignmentSettingsConversionManager
            = new(new IUserSettingsConverter[]
            {
                new UserSettingsListConverterV2_2_0_0()
            }.ToImmutableList());
        
        private readonly IlluminationModuleDevice _illuminationModuleDevice;
        private readonly ObjectiveBlockComponent _objectiveBlockComponent;
        
        private string? _currentIllumination;
        private string? _currentPosition;
        /// <summary>
        /// Backing value for the Z translation as last read from the device; it starts at 0 and
        /// changes only when Update copies it from the device.
        /// </summary>
        private double _currentTranslationZUser;
        private bool _isUpdatingBaseOffsets;
        /// <summary>
        /// Selects which set of deltas the four direction commands apply. It starts true, so the
        /// first presses use the rotation branch of each handler until the view sets this to false.
        /// </summary>
        private bool _isMovingBaseRotation = true;

        public IlluminationModuleViewModel(IlluminationModuleDevice illuminationModuleDevice,
            ObjectiveBlockComponent objectiveBlockComponent,
            MicroscopeAppServices services)
            : base(illuminationModuleDevice, services)
        {
            _illuminationModuleDevice = illuminationModuleDevice;
            _objectiveBlockComponent = objectiveBlockComponent;

            // CreateIlluminationSettingsViewModel is the factory the list box uses to build one
            // item view model per IlluminationUserSettings entry.
            IlluminationSettingsListBox = new UserSettingsListBoxViewModel<IlluminationUserSettings,
                IlluminationSettingsViewModel>(illuminationModuleDevice.IlluminationSettings, services,
                IlluminationSettingsConversionManager,
                CreateIlluminationSettingsViewModel);

            PositionAlignmentSettingsListBox = new PositionAlignmentSettingsListBoxViewModel(
                illuminationModuleDevice.PositionAlignmentSettings, services,
                PositionAlignmentSettingsConversionManager);

            _currentTranslationZUser = 0.0;

            UpdateObjectiveOffsetsCommand = new ViewModelCommand(UpdateObjectiveOffsets);
            SaveFactoryOffsetsCommand = new ViewModelCommand(SaveFactoryOffsets);
            RestoreFactoryOffsetsCommand = new ViewModelCommand(RestoreFactoryOffsets);
            SaveBaseOffsetsCommand = new ViewModelCommand(SaveBaseOffsets);
            BaseOffsetsLeftCommand = new ViewModelCommand(BaseOffsetsLeft);
            BaseOffsetsRightCommand = new ViewModelCommand(BaseOffsetsRight);
            BaseOffsetsUpCommand = new ViewModelCommand(BaseOffsetsUp);
            BaseOffsetsDownCommand = new ViewModelCommand(BaseOffsetsDown);
        }
        
        public UserSettingsListBoxViewModel<IlluminationUserSettings, IlluminationSettingsViewModel>
            IlluminationSettingsListBox { get; }
        public PositionAlignmentSettingsListBoxViewModel PositionAlignmentSettingsListBox {  get; }

        public string? CurrentIllumination
        {
            get => _currentIllumination;

            private set
            {
                if (_currentIllumination == value) return;
                SetProperty(ref _currentIllumination, value);
            }
        }

        public string? CurrentPosition
        {
            get => _currentPosition;

            private set
            {
                if (_currentPosition == value) return;
                SetProperty(ref _currentPosition, value);
            }
        }

        private double CurrentTranslationZUser
        {
            get => _currentTranslationZUser;

            set
            {
                // Besides the numeric property, the derived text property is raised as well;
                // without that, the bound display would keep showing the old rounded value.
                if(_currentTranslationZUser == value) return;
                SetProperty(ref _currentTranslationZUser, value);
                OnPropertyChanged(nameof(CurrentTranslationZUserText));
            }
        }

        /// <summary>
        /// Rounds to one decimal with Math.Round's default to-even midpoint rule and formats with
        /// the current culture, so 12.34 shows as "12.3" and 0.25 as "0.2".
        /// </summary>
        public string CurrentTranslationZUserText => $"{Math.Round(CurrentTranslationZUser, 1)}";

        public bool IsUpdatingBaseOffsets
        {
            get => _isUpdatingBaseOffsets;
            set
            {
                if (_isUpdatingBaseOffsets == value) return;
                SetProperty(ref _isUpdatingBaseOffsets, value);
            }
        }

        public bool IsMovingBaseRotation
        {
            get => _isMovingBaseRotation;
            set
            {
                if (_isMovingBaseRotation == value) return;
                SetProperty(ref _isMovingBaseRotation, value);
            }
        }

        public ViewModelCommand UpdateObjectiveOffsetsCommand { get;}
        public ViewModelCommand SaveFactoryOffsetsCommand { get;}
        public ViewModelCommand RestoreFactoryOffsetsCommand { get; }
        public ViewModelCommand SaveBaseOffsetsCommand { get; }
        public ViewModelCommand BaseOffsetsLeftCommand { get; }
        public ViewModelCommand BaseOffsetsRightCommand { get; }
        public ViewModelCommand BaseOffsetsUpCommand { get; }
        public ViewModelCommand BaseOffsetsDownCommand { get; }
        
        private void SaveBaseOffsets()
        {
            // Answering No returns before the device is touched, so the stored default base
            // offsets stay as they were.
            if (!Services.PromptService.AskYesNoQuestion("Are you sure you want to overwrite the default base offsets?")) return;
            var errorMessage = _illuminationModuleDevice.SaveBaseOffsets();
            if (errorMessage != null)
            {
                Services.PromptService.ShowError("Could not save base offsets: " + errorMessage);
                return;
            }

            Services.PromptService.ShowInfo("Base offsets saved.");
        }

        private void UpdateObjectiveOffsets()
        {
            // ReSharper disable once MethodHasAsyncOverload
            var errorMessage = _illuminationModuleDevice.UpdateObjectiveOffsets(null);
            if (errorMessage != null)
            {
                Services.PromptService.ShowError("Could not update objective offsets: " + errorMessage);
            }
        }
        
        private void SaveFactoryOffsets()
        {
            // Requires confirmation because the current objective settings replace the stored
            // factory values.
            if (!Services.PromptService.AskYesNoQuestion("Are you sure you want to save the current objective settings as factory settings? This action should only be performed at production.")) return;
            var errorMessage = _illuminationModuleDevice.SaveFactoryOffsets();
            if (errorMessage != null)
            {
                Services.PromptService.ShowError("Could not save factory offsets: " + errorMessage);
                return;
            }

            Services.PromptService.ShowInfo("Factory offsets saved.");
        }

        private void RestoreFactoryOffsets()
        {
            // Restoring asks for no confirmation, unlike both save handlers, and reports either
            // the error or a success message.
            var errorMessage = _illuminationModuleDevice.RestoreFactoryOffsets();
            if (errorMessage != null)
            {
                Services.PromptService.ShowError("Could not restore factory offsets: " + errorMessage);
                return;
            }
            Services.PromptService.ShowInfo("Factory offsets restored.");
        }


        /// <inheritdoc />
        public override void Update()
        {
            // The base refresh runs first. The device values are then copied through the private
            // setters, which raise change notifications only when a value differs. The list boxes
            // are refreshed last.
            base.Update();
            CurrentIllumination = _illuminationModuleDevice.CurrentIllumination;
            CurrentPosition = _illuminationModuleDevice.CurrentPosition;
            CurrentTranslationZUser = _illuminationModuleDevice.CurrentTranslationZUser;
            IlluminationSettingsListBox.Update();
            PositionAlignmentSettingsListBox.Update();
        }

        /// <inheritdoc />
        public override void SelectStartupSettings()
        {
            // When the device reports no current illumination, this selection is skipped and the
            // illumination list keeps whatever it had selected. The lookup is by the device's
            // illumination name.
            if (_illuminationModuleDevice.CurrentIllumination != null)
            {
                IlluminationSettingsListBox.SelectedItem =
                    IlluminationSettingsListBox.Items.GetItem(_illuminationModuleDevice.CurrentIllumination);
            }

            // The position-alignment list always starts on its first item; FirstOrDefault leaves
            // the selection null when the list is empty.
            PositionAlignmentSettingsListBox.SelectedItem = PositionAlignmentSettingsListBox.Items.FirstOrDefault();
        }

        /// <summary>
        /// Steps are added to scanner offsets that are checked against VoltLimits, so one press
        /// moves an offset by 0.01 V, or 0.1 V while Shift is held.
        /// </summary>
        private const double BaseOffsetTranslationUpdateStep = 0.01;
        private const double BaseOffsetRotationUpdateStep = 0.01;
        private const double ShiftStepFactor = 10;
        /// <summary>
        /// Bound on the absolute value of every scanner offset of every branch; a value of exactly
        /// 10 V is still accepted.
        /// </summary>
        private const double VoltLimits = 10;
        
        private void BaseOffsetsLeft()
        {
            // In rotation mode only scanner 2 moves, by +0.01. In the other mode scanner 2 moves
            // by +0.01 and scanner 3 by -0.01 together.
            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(0, BaseOffsetRotationUpdateStep, 0 ,0);
            }
            else
            {
                UpdateBaseOffset(0, BaseOffsetTranslationUpdateStep, -BaseOffsetRotationUpdateStep, 0);
            }
        }

        private void BaseOffsetsRight()
        {
            // Mirror of BaseOffsetsLeft: each delta has the opposite sign, so one Left press
            // followed by one Right press restores the offsets.
            if(IsMovingBaseRotation)
            {
                UpdateBaseOffset(0, -BaseOffsetRotationUpdateStep, 0, 0);
            }
            else
            {
                UpdateBaseOffset(0, -BaseOffsetTranslationUpdateStep, BaseOffsetRotationUpdateStep, 0);
            }
        }

        private void BaseOffsetsUp()
        {
            // Vertical moves use scanner 1 in rotation mode. In the other mode scanner 1 takes
            // -0.01 and scanner 4 takes -0.01.
            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(BaseOffsetRotationUpdateStep, 0, 0, 0);
            }
            else
            {
                UpdateBaseOffset(-BaseOffsetTranslationUpdateStep, 0, 0, -BaseOffsetRotationUpdateStep);
            }
        }

        private void BaseOffsetsDown()
        {
            // Mirror of BaseOffsetsUp with every delta negated.
            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(-BaseOffsetRotationUpdateStep, 0, 0, 0);
            }
            else
            {
                UpdateBaseOffset(BaseOffsetTranslationUpdateStep, 0, 0, BaseOffsetRotationUpdateStep);
            }
        }

        private void UpdateBaseOffset(double scanner1Delta,double scanner2Delta,
            double scanner3Delta,double scanner4Delta)
        {
            // A new array is built rather than edited in place, so a rejected update leaves the
            // device's offsets exactly as they were.
            var builder = ImmutableArray.CreateBuilder<BaseOffsets>();
            var oldList = _illuminationModuleDevice.BaseOffsets;
            // The Shift state is read when the command runs. For example, Left in rotation mode
            // with Shift held adds 0.01 × 10 = 0.1 to Scanner2Offset.
            var factor = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? ShiftStepFactor : 1.0;

            foreach (var item in oldList)
            {
                var newOffset = item;
                // Only entries whose Branch equals the device's current branch are shifted; every
                // other entry is copied unchanged. If no entry matches, the same values are sent
                // back. If several match, each one is shifted.
                if (item.Branch == _illuminationModuleDevice.CurrentBranch)
                {
                    // The with expression yields a modified copy, so the entries in the device's
                    // old list are not altered.
                    newOffset = item with
                    {
                        Scanner1Offset = item.Scanner1Offset + scanner1Delta * factor,
                        Scanner2Offset = item.Scanner2Offset + scanner2Delta * factor,
                        Scanner3Offset = item.Scanner3Offset + scanner3Delta * factor,
                        Scanner4Offset = item.Scanner4Offset + scanner4Delta * factor
                    };
                }
                builder.Add(newOffset);
            }

            // Every entry is checked, not only the shifted ones, and any breach aborts the whole
            // update without calling the device. For example, Scanner2Offset at 9.95 plus a
            // Shift-Left rotation step of 0.1 gives 10.05, which is rejected.
            if (builder.Any(o => Math.Abs(o.Scanner1Offset) > VoltLimits
                                 || Math.Abs(o.Scanner2Offset) > VoltLimits
                                 || Math.Abs(o.Scanner3Offset) > VoltLimits
                                 || Math.Abs(o.Scanner4Offset) > VoltLimits))
            {
                Services.PromptService.ShowError($"Offset limit of +/-{VoltLimits}V exceeded.");
                return;
            }
            
            // The complete array, including the branches that were not shifted, is sent in one
            // call. If the device returns an error, it is shown and nothing else is rolled back
            // here.
            var errorMessage = _illuminationModuleDevice.SetBaseOffsets(builder.ToImmutable());
            if (errorMessage != null)
            {
                Services.PromptService.ShowError("Could not update base offsets: " + errorMessage);
            }
        }

        private IlluminationSettingsViewModel CreateIlluminationSettingsViewModel(IlluminationUserSettings model)
        {
            // Each item view model receives the same device, objective block and services as this
            // view model, so all items read offsets from one shared device.
            return new IlluminationSettingsViewModel(model, _illuminationModuleDevice, _objectiveBlockComponent,
                Services);
        }
    }
}
