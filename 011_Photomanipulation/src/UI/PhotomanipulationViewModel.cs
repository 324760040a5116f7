/*
 * Presents and edits the photomanipulation offsets and saved settings of one
 * PhotomanipulationComponent. The offset and base-offset commands write straight to the component.
 * The displayed offset properties change only when Update sees a new ModifiedVersion on the
 * component. Region settings and position settings each get a list box. Each position item
 * resolves its region by name against the region list box's items, and follows that list when it
 * changes. Save commands report the component's error string, or a success message, through the
 * PromptService.
 */
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsConverter;
using Photomanipulation.Models;
using Photomanipulation.Models.Settings;
using Photomanipulation.Services.SettingsConverters;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.UI.UserSettings.ListBox;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Input;

namespace Photomanipulation.UI
{
    public class PhotomanipulationViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Shared by every instance. Region entries go through the list converter and then the
        /// region converter, while position entries go only through the list converter.
        /// </summary>
        private static readonly UserSettingsConversionManager RegionSettingsConversionManager
            = new UserSettingsConversionManager(ImmutableList.Create<IUserSettingsConverter>(
                new UserSettingsListConverterV2_2_0_0(),
                new RegionSettingsConverterV3_1_0()));

        private static readonly UserSettingsConversionManager PhotomanPositionSettingsConversionManager
            = new UserSettingsConversionManager(ImmutableList.Create<IUserSettingsConverter>(
                new UserSettingsListConverterV2_2_0_0()));

        /// <summary>
        /// Bounds for the internal and external offsets: each nudge command clamps its result to
        /// the range -20 to 20.
        /// </summary>
        private const int OffsetRange = 20;

        private readonly MicroscopeAppServices _services;
        private PhotomanipulationComponent _photomanipulationComponent;
        private double _offsetInternalX;
        private double _offsetInternalY;
        private double _offsetExternalX;
        private double _offsetExternalY;
        private bool _isUpdatingBaseOffsets;
        /// <summary>
        /// Starts at -1, so the first Update copies the component's offsets unless the component
        /// itself reports version -1.
        /// </summary>
        private int _photomanipulationComponentLastKnownVersion = -1;

        /// <summary>
        /// Chooses which scanner combination the four base-offset arrow commands move; it starts as
        /// true.
        /// </summary>
        private bool _isMovingBaseRotation = true;
        /// <summary>
        /// Step sizes are in volts. Holding Shift multiplies a step by ShiftStepFactor, so 0.01 V
        /// becomes 0.1 V. VoltLimits caps the absolute value of every scanner offset after a step.
        /// </summary>
        private const double BaseOffsetTranslationUpdateStep = 0.01; // V
        private const double BaseOffsetRotationUpdateStep = 0.01; // V
        private const double ShiftStepFactor = 10.0;
        private const double VoltLimits = 10.0;

        #endregion

        public PhotomanipulationViewModel(PhotomanipulationComponent photomanipulationComponent,
            MicroscopeAppServices services)
        {
            _services = services;
            _photomanipulationComponent = photomanipulationComponent;

            // The region list box is created before the position list box, so
            // RegionSettingsListBox is already set if the position list box calls
            // CreatePhotomanPositionSettingsViewModel while it is being built.
            RegionSettingsListBox = new UserSettingsListBoxViewModel<RegionUserSettings,
                    RegionSettingsViewModel>(
                photomanipulationComponent.RegionSettings, services, RegionSettingsConversionManager);
            PhotomanPositionSettingsListBox = new UserSettingsListBoxViewModel<PhotomanPositionUserSettings,
                    PhotomanPositionSettingsViewModel>(
                photomanipulationComponent.PositionCoordinatesSettings, services, PhotomanPositionSettingsConversionManager,
                CreatePhotomanPositionSettingsViewModel);

            SaveOffsetsCommand = new ViewModelCommand(SaveOffsets);
            SaveBaseOffsetsCommand = new ViewModelCommand(SaveBaseOffsets);

            OffsetInternalLeftCommand = new ViewModelCommand(OffsetInternalLeft);
            OffsetInternalRightCommand = new ViewModelCommand(OffsetInternalRight);
            OffsetInternalUpCommand = new ViewModelCommand(OffsetInternalUp);
            OffsetInternalDownCommand = new ViewModelCommand(OffsetInternalDown);
            OffsetExternalLeftCommand = new ViewModelCommand(OffsetExternalLeft);
            OffsetExternalRightCommand = new ViewModelCommand(OffsetExternalRight);
            OffsetExternalUpCommand = new ViewModelCommand(OffsetExternalUp);
            OffsetExternalDownCommand = new ViewModelCommand(OffsetExternalDown);

            BaseOffsetsLeftCommand = new ViewModelCommand(BaseOffsetsLeft);
            BaseOffsetsRightCommand = new ViewModelCommand(BaseOffsetsRight);
            BaseOffsetsUpCommand = new ViewModelCommand(BaseOffsetsUp);
            BaseOffsetsDownCommand = new ViewModelCommand(BaseOffsetsDown);
        }

        #region Properties

        public UserSettingsListBoxViewModel<RegionUserSettings, RegionSettingsViewModel> RegionSettingsListBox { get; }
        public UserSettingsListBoxViewModel<PhotomanPositionUserSettings, PhotomanPositionSettingsViewModel>
            PhotomanPositionSettingsListBox { get; }

        /// <summary>
        /// These four setters are private and are written only by Update. The nudge commands change
        /// the component, not these properties.
        /// </summary>
        public double OffsetInternalX
        {
            get => _offsetInternalX;
            private set
            {
                if (_offsetInternalX == value)
                    return;

                SetProperty(ref _offsetInternalX, value);
            }
        }
        public double OffsetInternalY
        {
            get => _offsetInternalY;
            private set
            {
                if (_offsetInternalY == value)
                    return;

                SetProperty(ref _offsetInternalY, value);
            }
        }
        public double OffsetExternalX
        {
            get => _offsetExternalX;
            private set
            {
                if (_offsetExternalX == value)
                    return;

                SetProperty(ref _offsetExternalX, value);
            }
        }
        public double OffsetExternalY
        {
            get => _offsetExternalY;
            private set
            {
                if (_offsetExternalY == value)
                    return;

                SetProperty(ref _offsetExternalY, value);
            }
        }
        public bool HasExternalLaser => _photomanipulationComponent.HasExternalLaser;

        public bool IsUpdatingBaseOffsets
        {
            get => _isUpdatingBaseOffsets;
            set
            {
                if (_isUpdatingBaseOffsets == value)
                    return;

                SetProperty(ref _isUpdatingBaseOffsets, value);
            }
        }

        public bool IsMovingBaseRotation
        {
            get => _isMovingBaseRotation;
            set
            {
                if (_isMovingBaseRotation == value)
                    return;

                SetProperty(ref _isMovingBaseRotation, value);
            }
        }

        public ViewModelCommand SaveOffsetsCommand { get; }
        public ViewModelCommand SaveBaseOffsetsCommand { get; }

        public ViewModelCommand OffsetInternalLeftCommand { get; }
        public ViewModelCommand OffsetInternalRightCommand { get; }
        public ViewModelCommand OffsetInternalUpCommand { get; }
        public ViewModelCommand OffsetInternalDownCommand { get; }

        public ViewModelCommand OffsetExternalLeftCommand { get; }
        public ViewModelCommand OffsetExternalRightCommand { get; }
        public ViewModelCommand OffsetExternalUpCommand { get; }
        public ViewModelCommand OffsetExternalDownCommand { get; }

        public ViewModelCommand BaseOffsetsLeftCommand { get; }
        public ViewModelCommand BaseOffsetsRightCommand { get; }
        public ViewModelCommand BaseOffsetsUpCommand { get; }
        public ViewModelCommand BaseOffsetsDownCommand { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Selects the first entry of each list, or null when a list is empty.
        /// </summary>
        public void SelectStartupSettings()
        {
            RegionSettingsListBox.SelectedItem = RegionSettingsListBox.Items.FirstOrDefault();
            PhotomanPositionSettingsListBox.SelectedItem = PhotomanPositionSettingsListBox.Items.FirstOrDefault();
        }

        /// <summary>
        /// Meant to be called repeatedly. It copies the offsets only when the component reports a
        /// different version, and it refreshes both list boxes on every call.
        /// </summary>
        public void Update()
        {
            if (_photomanipulationComponentLastKnownVersion != _photomanipulationComponent.ModifiedVersion)
            {
                // The version is recorded before the copy. A later call with the same version
                // skips the four property writes.
                _photomanipulationComponentLastKnownVersion = _photomanipulationComponent.ModifiedVersion;
                OffsetInternalX = _photomanipulationComponent.InternalOffsetX;
                OffsetInternalY = _photomanipulationComponent.InternalOffsetY;
                OffsetExternalX = _photomanipulationComponent.ExternalOffsetX;
                OffsetExternalY = _photomanipulationComponent.ExternalOffsetY;
            }
            RegionSettingsListBox.Update();
            PhotomanPositionSettingsListBox.Update();
        }

        #region Commands

        #region SaveOffsets

        /// <summary>
        /// The component returns null on success and an error text otherwise. Either outcome is
        /// shown to the user.
        /// </summary>
        private void SaveOffsets()
        {
            string? error = _photomanipulationComponent.SaveOffsets();

            if (error != null)
            {
                _services.PromptService.ShowError("Could not save photomanipulation offsets: " + error);
                return;
            }

            _services.PromptService.ShowInfo("Photomanipulation offsets saved.");
        }

        #endregion

        #region SaveBaseOffsets

        private void SaveBaseOffsets()
        {
            // Nothing is saved if the user answers no.
            if (!_services.PromptService.AskYesNoQuestion("Are you sure you want to overwrite the default base offsets?"))
                return;

            string? error = _photomanipulationComponent.SaveBaseOffsets();

            if (error != null)
            {
                _services.PromptService.ShowError("Could not save base offsets: " + error);
                return;
            }

            _services.PromptService.ShowInfo("Base offsets saved.");
        }

        #endregion

        #region OffsetLeft

        /// <summary>
        /// Moves by 0.2 and rounds to one decimal, so binary drift does not pile up: 0.1 + 0.2
        /// gives 0.30000000000000004, which rounds to 0.3. At the lower edge, -19.9 - 0.2 = -20.1,
        /// and Math.Max gives -20.
        /// </summary>
        private void OffsetInternalLeft()
        {
            _photomanipulationComponent.InternalOffsetX = Math.Max(-OffsetRange,
                Math.Round(_photomanipulationComponent.InternalOffsetX - 0.2, 1));
        }

        #endregion

        #region OffsetRight

        /// <summary>
        /// Mirror of OffsetInternalLeft: +0.2, rounded to one decimal, capped at +20.
        /// </summary>
        private void OffsetInternalRight()
        {
            _photomanipulationComponent.InternalOffsetX = Math.Min(OffsetRange,
                Math.Round(_photomanipulationComponent.InternalOffsetX + 0.2, 1));
        }

        #endregion

        #region OffsetDown

        /// <summary>
        /// Y counterpart of OffsetInternalLeft, floored at -20.
        /// </summary>
        private void OffsetInternalDown()
        {
            _photomanipulationComponent.InternalOffsetY = Math.Max(-OffsetRange,
                Math.Round(_photomanipulationComponent.InternalOffsetY - 0.2, 1));
        }
        #endregion

        #region OffsetUp

        /// <summary>
        /// Y counterpart of OffsetInternalRight, capped at +20.
        /// </summary>
        private void OffsetInternalUp()
        {
            _photomanipulationComponent.InternalOffsetY = Math.Min(OffsetRange,
                Math.Round(_photomanipulationComponent.InternalOffsetY + 0.2, 1));
        }

        #endregion

        #region OffsetExternalLeft

        /// <summary>
        /// Same rule as the internal commands, applied to the external X offset.
        /// </summary>
        private void OffsetExternalLeft()
        {
            _photomanipulationComponent.ExternalOffsetX = Math.Max(-OffsetRange,
                Math.Round(_photomanipulationComponent.ExternalOffsetX - 0.2, 1));
        }

        #endregion

        #region OffsetExternalRight

        private void OffsetExternalRight()
        {
            _photomanipulationComponent.ExternalOffsetX = Math.Min(OffsetRange,
                Math.Round(_photomanipulationComponent.ExternalOffsetX + 0.2, 1));
        }

        #endregion

        #region OffsetExternalDown

        /// <summary>
        /// Same as OffsetExternalLeft, applied to the external Y offset.
        /// </summary>
        private void OffsetExternalDown()
        {
            _photomanipulationComponent.ExternalOffsetY = Math.Max(-OffsetRange,
                Math.Round(_photomanipulationComponent.ExternalOffsetY - 0.2, 1));
        }
        #endregion

        #region OffsetExternalUp

        private void OffsetExternalUp()
        {
            _photomanipulationComponent.ExternalOffsetY = Math.Min(OffsetRange,
                Math.Round(_photomanipulationComponent.ExternalOffsetY + 0.2, 1));
        }

        #endregion

        #region BaseOffsetsLeft

        /// <summary>
        /// When IsMovingBaseRotation is true, only scanner 2 gets +step. Otherwise scanner 2 gets
        /// -step and scanner 3 gets +step. BaseOffsetsRight applies the exact negatives of both
        /// cases.
        /// </summary>
        private void BaseOffsetsLeft()
        {
            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(
                    scanner1Delta: 0,
                    scanner2Delta: BaseOffsetTranslationUpdateStep,
                    scanner3Delta: 0,
                    scanner4Delta: 0);
            }
            else
            {
                UpdateBaseOffset(
                    scanner1Delta: 0,
                    scanner2Delta: -BaseOffsetTranslationUpdateStep,
                    scanner3Delta: BaseOffsetRotationUpdateStep,
                    scanner4Delta: 0);
            }
        }

        #endregion

        #region BaseOffsetsRight

        private void BaseOffsetsRight()
        {
            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(
                    scanner1Delta: 0,
                    scanner2Delta: -BaseOffsetTranslationUpdateStep,
                    scanner3Delta: 0,
                    scanner4Delta: 0);
            }
            else
            {
                UpdateBaseOffset(
                    scanner1Delta: 0,
                    scanner2Delta: BaseOffsetTranslationUpdateStep,
                    scanner3Delta: -BaseOffsetRotationUpdateStep,
                    scanner4Delta: 0);
            }
        }

        #endregion

        #region BaseOffsetsUp

        /// <summary>
        /// Scanner 1 always gets +step. When IsMovingBaseRotation is false, scanner 4 also gets
        /// +step. BaseOffsetsDown applies the negatives.
        /// </summary>
        private void BaseOffsetsUp()
        {

            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(
                    scanner1Delta: BaseOffsetTranslationUpdateStep,
                    scanner2Delta: 0,
                    scanner3Delta: 0,
                    scanner4Delta: 0);
            }
            else
            {
                UpdateBaseOffset(
                    scanner1Delta: BaseOffsetTranslationUpdateStep,
                    scanner2Delta: 0,
                    scanner3Delta: 0,
                    scanner4Delta: BaseOffsetRotationUpdateStep);
            }
        }

        #endregion

        #region BaseOffsetsDown

        private void BaseOffsetsDown()
        {
            if (IsMovingBaseRotation)
            {
                UpdateBaseOffset(
                    scanner1Delta: -BaseOffsetTranslationUpdateStep,
                    scanner2Delta: 0,
                    scanner3Delta: 0,
                    scanner4Delta: 0);
            }
            else
            {
                UpdateBaseOffset(
                    scanner1Delta: -BaseOffsetTranslationUpdateStep,
                    scanner2Delta: 0,
                    scanner3Delta: 0,
                    scanner4Delta: -BaseOffsetRotationUpdateStep);
            }
        }

        /// <summary>
        /// Adds the scaled deltas to the component's current BaseOffsetsInternal and sends all four
        /// values together. If any one of them would exceed ±VoltLimits, the whole change is
        /// rejected and nothing is sent. Example: scanner 2 is at 9.95 and Shift is held, so the
        /// delta is 0.01 × 10 = 0.1. The result, 10.05, is above 10, so an error is shown. Without
        /// Shift, the result would be 9.96, which is accepted.
        /// </summary>
        private void UpdateBaseOffset(
            double scanner1Delta, double scanner2Delta, double scanner3Delta, double scanner4Delta)
        {
            BaseOffsets currentOffsets = _photomanipulationComponent.BaseOffsetsInternal;
            // Reads the keyboard state at the moment the command runs, so holding either Shift key
            // while clicking selects the larger step.
            double multiplier = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? ShiftStepFactor : 1;
            BaseOffsets newOffsets = new()
            {
                Scanner1Offset = currentOffsets.Scanner1Offset + scanner1Delta * multiplier,
                Scanner2Offset = currentOffsets.Scanner2Offset + scanner2Delta * multiplier,
                Scanner3Offset = currentOffsets.Scanner3Offset + scanner3Delta * multiplier,
                Scanner4Offset = currentOffsets.Scanner4Offset + scanner4Delta * multiplier
            };
            if (Math.Abs(newOffsets.Scanner1Offset) > VoltLimits || Math.Abs(newOffsets.Scanner2Offset) > VoltLimits
                || Math.Abs(newOffsets.Scanner3Offset) > VoltLimits || Math.Abs(newOffsets.Scanner4Offset) > VoltLimits)
            {
                _services.PromptService.ShowError(
                    $"Offset limit of +/-{VoltLimits}V exceeded.");
                return;
            }
            // A null return means the component accepted the offsets. Any other value is shown as
            // an error.
            string? error = _photomanipulationComponent.SetBaseOffsets(newOffsets);
            if (error != null)
            {
                _services.PromptService.ShowError("Could not update base offsets: " + error);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Passes the region list box's own item collection, so every position item picks regions
        /// from, and listens to, the same list the region list box shows.
        /// </summary>
        private PhotomanPositionSettingsViewModel CreatePhotomanPositionSettingsViewModel(
            PhotomanPositionUserSettings model)
            => new PhotomanPositionSettingsViewModel(model, _services, RegionSettingsListBox.Items);

        #endregion
    }

    /// <summary>
    /// Edit model for one saved position: X, Y and Z offsets held as text, plus a region chosen
    /// from the shared region list.
    /// </summary>
    public class PhotomanPositionSettingsViewModel : UserSettingsItemViewModel<PhotomanPositionUserSettings>
    {
        private string _offsetXEdit;
        private string _offsetYEdit;
        private string _offsetZEdit;
        private RegionSettingsViewModel _regionEdit;

        public PhotomanPositionSettingsViewModel(PhotomanPositionUserSettings model, SoftwareCommon.Services.AppServices services,
            UserSettingsObservableCollection<RegionUserSettings, RegionSettingsViewModel> regionSettingsList)
            : base(model, services)
        {
            // Listens to both item changes and name changes, because the model refers to its
            // region by name. Either change may alter which item that name resolves to.
            RegionSettingsList = regionSettingsList;
            RegionSettingsList.CollectionChanged += RegionSettings_Changed;
            RegionSettingsList.NamesChanged += RegionSettings_Changed;

            // Registers each offset text field with its validator, and lists SaveCommand as the
            // command tied to that field.
            RegisterProperty(
                nameof(OffsetXEdit), ValidateOffsetXEdit,
                ImmutableList.Create<ViewModelCommand>(base.SaveCommand));
            RegisterProperty(
                nameof(OffsetYEdit), ValidateOffsetYEdit,
                ImmutableList.Create<ViewModelCommand>(base.SaveCommand));
            RegisterProperty(
               nameof(OffsetZEdit), ValidateOffsetZEdit,
               ImmutableList.Create<ViewModelCommand>(base.SaveCommand));

        }

        #region Properties

        /// <summary>
        /// Offsets are kept as strings, so text the user has not finished or cannot parse stays
        /// editable until validation accepts it.
        /// </summary>
        public string OffsetXEdit
        {
            get => _offsetXEdit;
            set
            {
                if (_offsetXEdit == value)
                    return;

                SetEditionProperty(ref _offsetXEdit, value);
            }
        }
        public string OffsetYEdit
        {
            get => _offsetYEdit;
            set
            {
                if (_offsetYEdit == value)
                    return;

                SetEditionProperty(ref _offsetYEdit, value);
            }
        }
        public string OffsetZEdit
        {
            get => _offsetZEdit;
            set
            {
                if (_offsetZEdit == value)
                    return;

                SetEditionProperty(ref _offsetZEdit, value);
            }
        }
        public RegionSettingsViewModel? RegionEdit
        {
            get => _regionEdit;
            set
            {
                if (_regionEdit == value)
                    return;

                SetEditionProperty(ref _regionEdit, value);
            }
        }
        public UserSettingsObservableCollection<RegionUserSettings, RegionSettingsViewModel> RegionSettingsList { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Parses each field as an arithmetic expression. The region is stored by name, and is null
        /// when no region is selected. Base behaviour runs after the fields are written.
        /// </summary>
        protected override void SaveToModel()
        {
            Model.OffsetX = Number.ParseDoubleArithmetic(OffsetXEdit);
            Model.OffsetY = Number.ParseDoubleArithmetic(OffsetYEdit);
            Model.OffsetZ = Number.ParseDoubleArithmetic(OffsetZEdit);
            Model.Region = RegionEdit?.Name;
            base.SaveToModel();
        }

        /// <summary>
        /// Formats to at most one decimal: 12.34 shows as "12.3" and 5.0 as "5". The region is
        /// looked up by the stored name.
        /// </summary>
        protected override void LoadModelToEdition()
        {
            OffsetXEdit = $"{Model.OffsetX:0.#}";
            OffsetYEdit = $"{Model.OffsetY:0.#}";
            OffsetZEdit = $"{Model.OffsetZ:0.#}";
            RegionEdit = RegionSettingsList.GetItem(Model.Region);
            base.LoadModelToEdition();
        }

        /// <summary>
        /// X, Y and Z share one rule: the value is in µm and must lie between -500 and 500.
        /// </summary>
        private string? ValidateOffsetXEdit()
            => Number.ValidateArithmetic(OffsetXEdit, "µm", 1, -500, 500, false);

        private string? ValidateOffsetYEdit()
            => Number.ValidateArithmetic(OffsetYEdit, "µm", 1, -500, 500, false);

        private string? ValidateOffsetZEdit()
            => Number.ValidateArithmetic(OffsetZEdit, "µm", 1, -500, 500, false);

        /// <summary>
        /// Re-resolves only the region from the stored name when the shared list changes, and
        /// leaves the offset fields as they are.
        /// </summary>
        private void RegionSettings_Changed(object? sender, EventArgs e)
        {
            TryPartialLoadModelToEdition(() => RegionEdit = RegionSettingsList.GetItem(Model.Region));
        }

        #endregion
    }
}
