/*
 * Edits one illumination setting. The branch and four offset values are held as text, validated,
 * and parsed back into the model, while the objective offsets the device reports for this
 * setting's name are shown alongside. The constructor pairs each edit property with its validator
 * and the save command. Update polls a permission and two modification counters, and recomputes
 * only what changed. The bypass permission decides whether the offset validators apply fixed
 * bounds. Values shown or loaded for editing are formatted to at most one decimal.
 */
using System;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices;
using ObjectiveBlock;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.UI.UserSettings.ListBox;
using SoftwareCommon.Utilities;

namespace IlluminationModule.UI
{
    public class IlluminationSettingsViewModel : UserSettingsItemViewModel<IlluminationUserSettings>
    {
        /// <summary>
        /// Permission name looked up through the permission manager; it is read both when Update
        /// checks for a change and inside each offset validator.
        /// </summary>
        public const string BypassMinMaxValidationPermission = "IlluminationSettings_ByPassMinMaxValidation";
        
        private readonly AppServices _services;
        private readonly IlluminationModuleDevice _device;
        /// <summary>
        /// Starts at -1, so the first Update sees a mismatch with the device's ModifiedVersion and
        /// loads the objective offsets, unless that counter itself reads -1.
        /// </summary>
        private int _deviceVersion;
        private readonly ObjectiveBlockComponent _objectiveBlockComponent;
        /// <summary>
        /// Same -1 start as _deviceVersion, which forces the first Update to load the immersion
        /// medium and offsets from the objective block.
        /// </summary>
        private int _objectiveBlockVersion;
        /// <summary>
        /// Cached only to detect a change between Update calls; the validators query the permission
        /// manager directly instead of reading this field.
        /// </summary>
        private bool _hasBypassMinMaxValidationPermission;
        
        public IlluminationSettingsViewModel(IlluminationUserSettings model, IlluminationModuleDevice device , ObjectiveBlockComponent objectiveBlockComponent, AppServices services) 
            : base(model, services)
        {
            _deviceVersion = -1;
            _objectiveBlockVersion = -1;
            _services = services;
            _device = device;
            _objectiveBlockComponent = objectiveBlockComponent;
            // Each registration pairs an edit property with its validator and with SaveCommand.
            // The branch validator ignores the bypass permission, while the four offset validators
            // depend on it.
            RegisterProperty(nameof(BranchEdit),ValidateBranchEdit,[SaveCommand]);
            RegisterProperty(nameof(TranslationXEdit),ValidateTranslationXEdit,[SaveCommand]);
            RegisterProperty(nameof(RotationXEdit),ValidateRotationXEdit,[SaveCommand]);
            RegisterProperty(nameof(TranslationZEdit),ValidateTranslationZEdit,[SaveCommand]);
            RegisterProperty(nameof(RotationZEdit),ValidateRotationZEdit,[SaveCommand]);
        }
        
        #region Edition Properties

        private string? _branchEdit;
        
        public string? BranchEdit
        {
            get => _branchEdit;
            set
            {
                if (_branchEdit == value) return;
                SetEditionProperty(ref _branchEdit, value);
            }
        }

        private string? _translationXEdit;

        public string? TranslationXEdit
        {
            get => _translationXEdit;
            set
            {
                if (_translationXEdit == value) return;
                SetEditionProperty(ref _translationXEdit, value);
            }
        }

        private string? _rotationXEdit;

        public string? RotationXEdit
        {
            get => _rotationXEdit;
            set
            {
                if (_rotationXEdit == value) return;
                SetEditionProperty(ref _rotationXEdit, value);
            }
        }

        private string? _translationZEdit;

        public string? TranslationZEdit
        {
            get => _translationZEdit;
            set
            {
                if (_translationZEdit == value) return;
                SetEditionProperty(ref _translationZEdit, value);
            }
        }

        private string? _rotationZEdit;

        public string? RotationZEdit
        {
            get => _rotationZEdit;
            set
            {
                if (_rotationZEdit == value) return;
                SetEditionProperty(ref _rotationZEdit, value);
            }
        }

        #endregion

        #region View Model Properties

        private string? _currentImmersionMedium;

        public string? CurrentImmersionMedium
        {
            get => _currentImmersionMedium;
            private set
            {
                if (_currentImmersionMedium == value) return;
                SetProperty(ref _currentImmersionMedium, value);
            }
        }

        private bool _hasObjectiveOffsets;

        public bool HasObjectiveOffsets
        {
            get => _hasObjectiveOffsets;
            set
            {
                if (_hasObjectiveOffsets == value) return;
                SetProperty(ref _hasObjectiveOffsets, value);
            }
        }

        private string? _objectiveTranslationX;

        public string? ObjectiveTranslationX
        {
            get => _objectiveTranslationX;
            private set
            {
                if (_objectiveTranslationX == value) return;
                SetProperty(ref _objectiveTranslationX, value);
            }
        }

        private string? _objectiveRotationX;

        public string? ObjectiveRotationX
        {
            get => _objectiveRotationX;
            private set
            {
                if (_objectiveRotationX == value) return;
                SetProperty(ref _objectiveRotationX, value);
            }
        }

        private string? _objectiveMinRotationX;

        public string? ObjectiveMinRotationX
        {
            get => _objectiveMinRotationX;
            private set
            {
                if (_objectiveMinRotationX == value) return;
                SetProperty(ref _objectiveMinRotationX, value);
            }
        }

        private string? _objectiveMaxRotationX;

        public string? ObjectiveMaxRotationX
        {
            get => _objectiveMaxRotationX;
            private set
            {
                if (_objectiveMaxRotationX == value) return;
                SetProperty(ref _objectiveMaxRotationX, value);
            }
        }

        private string? _objectiveTranslationZ;

        public string? ObjectiveTranslationZ
        {
            get => _objectiveTranslationZ;
            private set
            {
                if (_objectiveTranslationZ == value) return;
                SetProperty(ref _objectiveTranslationZ, value);
            }
        }

        private string? _objectiveRotationZ;

        public string? ObjectiveRotationZ
        {
            get => _objectiveRotationZ;
            private set
            {
                if (_objectiveRotationZ == value) return;
                SetProperty(ref _objectiveRotationZ, value);
            }
        }

        #endregion
        
        public override void Update()
        {
            base.Update();
            var newHasByPassMinMaxValidation =
                _services.PermissionManager.HasPermission(BypassMinMaxValidationPermission);
            // The validators read the permission when they run. ValidateAll is therefore rerun
            // when the permission flips, so existing messages reflect the new bounds without
            // waiting for the next edit.
            if (newHasByPassMinMaxValidation != _hasBypassMinMaxValidationPermission)
            {
                _hasBypassMinMaxValidationPermission = newHasByPassMinMaxValidation;
                ValidateAll();
            }
            // A change in the objective block refreshes the immersion medium and the offsets. When
            // both counters changed, UpdateObjectiveOffsets runs twice in one Update.
            if (_objectiveBlockVersion != _objectiveBlockComponent.ModifiedVersion)
            {
                _objectiveBlockVersion = _objectiveBlockComponent.ModifiedVersion;
                CurrentImmersionMedium = _objectiveBlockComponent.ActiveCurrentImmersionMedium;
                UpdateObjectiveOffsets();
            }
            if (_deviceVersion != _device.ModifiedVersion)
            {
                _deviceVersion = _device.ModifiedVersion;
                UpdateObjectiveOffsets();
            }
        }

        /// <inheritdoc />
        protected override void SaveToModel()
        {
            // int.Parse throws on null or non-integer text, so this expects BranchEdit to already
            // hold the whole number its validator checks for.
            Model.Branch = int.Parse(BranchEdit!);
            // The four offsets are parsed with the same helper the validators use for their check,
            // keeping parsing consistent with validation.
            Model.TranslationX = Number.ParseDoubleArithmetic(TranslationXEdit);
            Model.RotationX = Number.ParseDoubleArithmetic(RotationXEdit);
            Model.TranslationZ = Number.ParseDoubleArithmetic(TranslationZEdit);
            Model.RotationZ = Number.ParseDoubleArithmetic(RotationZEdit);
            base.SaveToModel();
        }

        /// <inheritdoc />
        protected override void LoadModelToEdition()
        {
            BranchEdit = Convert.ToString(Model.Branch);
            // The "0.#" format keeps at most one decimal, so a model value of 2.46 loads as "2.5"
            // and 3.0 as "3". Saving without edits then stores the rounded value.
            TranslationXEdit = $"{Model.TranslationX:0.#}";
            RotationXEdit = $"{Model.RotationX:0.#}";
            TranslationZEdit = $"{Model.TranslationZ:0.#}";
            RotationZEdit = $"{Model.RotationZ:0.#}";
            base.LoadModelToEdition();
        }

        private void UpdateObjectiveOffsets()
        {
            // Both lookups use this setting's Name, so renaming the setting changes which
            // objective offsets the device reports.
            HasObjectiveOffsets = _device.HasObjectiveOffsets(Name);
            var offsets = _device.GetActiveObjectiveOffsets(Name);
            ObjectiveTranslationX = $"{offsets.TranslationX:0.#}";
            ObjectiveRotationX = $"{offsets.RotationX:0.#}";
            // Missing rotation limits show as "N/A"; present ones get a "deg" suffix. For example,
            // -5.26 shows as "-5.3deg".
            ObjectiveMinRotationX = offsets.MinRotationX == null ? "N/A" : $"{offsets.MinRotationX:0.#}deg";
            ObjectiveMaxRotationX = offsets.MaxRotationX == null ? "N/A" : $"{offsets.MaxRotationX:0.#}deg";
            ObjectiveTranslationZ = $"{offsets.TranslationZ:0.#}";
            ObjectiveRotationZ = $"{offsets.RotationZ:0.#}";
        }

        /// <summary>
        /// Branch is checked with no unit and the fixed arguments 0, 1 and 3. Unlike the offset
        /// validators, it does not depend on the bypass permission.
        /// </summary>
        private string? ValidateBranchEdit() => 
            Number.Validate(_branchEdit, "", 0, 1, 3);
        
        /// <summary>
        /// Without the bypass permission, translation X is checked against -100 and 100 µm. With
        /// it, the bounds are dropped and only the unit and the argument 1 remain.
        /// </summary>
        private string? ValidateTranslationXEdit() =>
            !_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission) 
                ? Number.ValidateArithmetic(_translationXEdit, "µm", 1, -100, 100)
                : Number.ValidateArithmetic(_translationXEdit, "µm", 1);
        
        private string? ValidateRotationXEdit() =>
            !_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission) 
                ? Number.ValidateArithmetic(_rotationXEdit, "deg", 1, -10, 10)
                : Number.ValidateArithmetic(_rotationXEdit, "deg", 1);
        
        /// <summary>
        /// Translation Z has a narrower fixed range of -20 to 20 µm when the bypass permission is
        /// absent.
        /// </summary>
        private string? ValidateTranslationZEdit() => 
            !_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission) 
                ? Number.ValidateArithmetic(_translationZEdit, "µm", 1, -20, 20)
                : Number.ValidateArithmetic(_translationZEdit, "µm", 1);

        /// <summary>
        /// Rotation Z follows the same rule as rotation X: -10 to 10 deg without the permission, no
        /// bounds with it.
        /// </summary>
        private string? ValidateRotationZEdit() =>
            !_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission) 
                ? Number.ValidateArithmetic(_rotationZEdit, "deg", 1, -10, 10)
                : Number.ValidateArithmetic(_rotationZEdit, "deg", 1);
        
    }
}
