using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;

using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.Serializer;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;

namespace StageXYZ.UI {
    /// <summary>
    /// ViewModel for <see cref="StageXYZDevice"/>.
    /// </summary>
    /// <seealso cref="SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel&lt;T&gt;" />
    [SuppressMessage("Design", "CA1001: Supplement attributes")]
    public class ZStackSettingsViewModel : UserSettingsItemViewModel<ZStackUserSettings> {
        /// <summary>
        /// Backing field for <see cref="StepEdit"/>.
        /// </summary>
        private string _stepEdit;

        /// <summary>
        /// Backing field for <see cref="PlanesEdit"/>.
        /// </summary>
        private string _planesEdit;

        /// <summary>
        /// Backing field for <see cref="PlanesFromPositionEdit"/>.
        /// </summary>
        private bool _planesFromPositionEdit;

        /// <summary>
        /// Backing field for <see cref="CanEditStep"/>.
        /// </summary>
        private bool _canEditStep;

        /// <summary>
        /// Backing field for <see cref="CanEditPlanes"/>.
        /// </summary>
        private bool _canEditPlanes;

        /// <summary>
        /// Backing field for <see cref="CanEditPlanesFromPosition"/>.
        /// </summary>
        private bool _canEditPlanesFromPosition;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackSettingsViewModel"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="services">The services.</param>
        public ZStackSettingsViewModel(ZStackUserSettings model, AppServices services) : base(model, services) {
            // Registering each edit field with its validator and the Save command lets an invalid
            // step or plane count block saving.
            RegisterProperty(nameof(StepEdit), ValidateStepEdit, [SaveCommand]);
            RegisterProperty(nameof(PlanesEdit), ValidatePlanesEdit, [SaveCommand]);
        }

        /// <summary>
        /// Gets or sets the amount of space between focal planes.
        /// </summary>
        public string StepEdit {
            get => _stepEdit;
            set {
                if (_stepEdit == value) {
                    return;
                }

                SetEditionProperty(ref _stepEdit, value);
                // Range is derived from both edit fields, so it has to be re-raised whenever
                // either one changes.
                OnPropertyChanged(nameof(Range));
            }
        }

        /// <summary>
        /// Gets or sets the number of focal planes.
        /// </summary>
        public string PlanesEdit {
            get => _planesEdit;
            set {
                if (_planesEdit == value) {
                    return;
                }

                SetEditionProperty(ref _planesEdit, value);
                OnPropertyChanged(nameof(Range));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use the number of planes from the position definition.
        /// </summary>
        /// <value>
        ///   <c>true</c> to use the number of planes from the position definition; otherwise, <c>false</c>.
        /// </value>
        public bool PlanesFromPositionEdit {
            get => _planesFromPositionEdit;
            set {
                if (_planesFromPositionEdit == value) {
                    return;
                }

                // This flag has no validator registered, so changing it never blocks saving.
                SetEditionProperty(ref _planesFromPositionEdit, value);
            }
        }

        /// <summary>
        /// Gets the total range of planes separation. This is calculated from the other properties.
        /// </summary>
        public string? Range {
            get {
                // Both fields must be valid before parsing, otherwise the parse could fail; an
                // invalid field leaves Range empty instead.
                if (ValidatePlanesEdit() == null && ValidateStepEdit() == null) {
                    // Range is the distance from the first plane to the last, so N planes span N−1
                    // gaps. For example, 11 planes with a 0.5 µm step give 10 × 0.5 = 5 µm, and a
                    // single plane gives 0.
                    double range = (Number.ParseIntArithmetic(_planesEdit) - 1) * Number.ParseDoubleArithmetic(_stepEdit);
                    return $"{range:0.###}";
                }
                else {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether <see cref="StepEdit"/> is editable.
        /// </summary>
        public bool CanEditStep {
            get => _canEditStep;
            private set {
                if (_canEditStep == value) {
                    return;
                }

                SetProperty(ref _canEditStep, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether <see cref="PlanesEdit"/> is editable.
        /// </summary>
        public bool CanEditPlanes {
            get => _canEditPlanes;
            private set {
                if (_canEditPlanes == value) {
                    return;
                }

                SetProperty(ref _canEditPlanes, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether <see cref="PlanesFromPositionEdit"/> is editable.
        /// </summary>
        public bool CanEditPlanesFromPosition {
            get => _canEditPlanesFromPosition;
            private set {
                if (_canEditPlanesFromPosition == value) {
                    return;
                }

                SetProperty(ref _canEditPlanesFromPosition, value);
            }
        }

        /// <inheritdoc/>
        protected override void SaveToModel() {
            // Frozen fields are never written back, so a locked value keeps its stored setting
            // even if the edit box holds something else.
            if (CanEditStep) {
                Model.Step = Number.ParseDoubleArithmetic(StepEdit);
            }

            if (CanEditPlanes) {
                Model.Planes = Number.ParseIntArithmetic(PlanesEdit);
            }

            if (CanEditPlanesFromPosition) {
                Model.PlanesFromPosition = PlanesFromPositionEdit;
            }

            base.SaveToModel();
        }

        /// <inheritdoc/>
        protected override void LoadModelToEdition() {
            StepEdit = $"{Model.Step:0.###}";
            // The plane count is written as plain integer text so that it parses back with
            // ParseIntArithmetic.
            PlanesEdit = Convert.ToString(Model.Planes);
            PlanesFromPositionEdit = Model.PlanesFromPosition;
            base.LoadModelToEdition();
        }

        /// <summary>
        /// Validate the <see cref="StepEdit"/> property.
        /// </summary>
        public string? ValidateStepEdit() {
            // Step must be between 0 and 100 µm with up to 3 decimals, which matches the "0.###"
            // format used when loading it.
            return Number.ValidateArithmetic(_stepEdit, "µm", 3, min: 0, max: 100);
        }

        /// <summary>
        /// Validate the <see cref="PlanesEdit"/> property.
        /// </summary>
        public string? ValidatePlanesEdit() {
            // The plane count is whole, with no unit, and must be between 1 and 10000, so Range is
            // never negative.
            return Number.ValidateArithmetic(_planesEdit, "", 0, min: 1, max: StageXYZDevice.MaxPlaneCount);
        }

        /// <inheritdoc />
        protected override void OnModelPermissionChanged() {
            // Editability is recomputed whenever the model's permissions change, and SaveToModel
            // relies on these flags to skip frozen fields.
            CanEditStep = !Model.IsPropertyFrozen(nameof(Model.Step));
            CanEditPlanes = !Model.IsPropertyFrozen(nameof(Model.Planes));
            CanEditPlanesFromPosition = !Model.IsPropertyFrozen(nameof(Model.PlanesFromPosition));
            base.OnModelPermissionChanged();
        }
    }
}
