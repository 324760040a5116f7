using MicroscopeCommon.Models;
using MicroscopeCommon.UI.Core;
using ObjectiveBlock.Models.Settings;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using System.Collections.Immutable;
using System.Text.Json;
using System.Windows;

namespace ObjectiveBlock.UI
{
    /// <summary>
    /// Edit state for one immersion medium. Values stay in the *Edit fields until SaveToModel
    /// copies them to the model.
    /// </summary>
    public class ImmersionMediumSettingsViewModel : UserSettingsItemViewModel<ImmersionMediumUserSettings>
    {
        private const string NoDate = "N/A";

        private string _refractiveIndexEdit = "";
        private Quad2D? _shadingCorrectionFactorsView1Edit;
        private Quad2D? _shadingCorrectionFactorsView2Edit;
        private string _shadingMeasurementDayEdit = NoDate;
        private bool _canEditRefractiveIndex = true;

        public ImmersionMediumSettingsViewModel(ImmersionMediumUserSettings model, AppServices services, ViewOptions availableViews) : base(model, services)
        {
            // Only View1And2 has two shading slots. Any other option shows one slot, labelled
            // "Model:".
            this.FirstViewLabel = availableViews == ViewOptions.View1And2 ? "View 1:" : "Model:";
            this.SecondViewLabel = availableViews == ViewOptions.View1And2 ? "View 2:" : "";
            this.Has2Views = availableViews == ViewOptions.View1And2;

            // Registers the refractive index check with SaveCommand, so an invalid entry should
            // block saving.
            RegisterProperty(
                nameof(RefractiveIndexEdit), ValidateRefractiveIndexEdit,
                [SaveCommand]
            );

            this.CopyShadingFactorsCommand = new ViewModelCommand(CopyShadingFactorsToClipboard);
            this.ForgetShadingCommand = new ViewModelCommand(ForgetShading);
        }

        #region Properties

        // Unit: no unit, typically between 1.333 and 1.56
        public string RefractiveIndexEdit
        {
            get => _refractiveIndexEdit;
            set
            {
                // Skips the call when the text is unchanged, so setting the same value does not
                // re-run edit tracking.
                if (_refractiveIndexEdit == value)
                    return;
                SetEditionProperty(nameof(RefractiveIndexEdit), ref _refractiveIndexEdit, value);
            }
        }

        /// <summary>
        /// Value entered by the user for the first view system.
        /// </summary>
        public Quad2D? ShadingCorrectionFactorsView1Edit
        {
            get => _shadingCorrectionFactorsView1Edit;
            private set => SetEditionProperty(nameof(ShadingCorrectionFactorsView1Edit), ref _shadingCorrectionFactorsView1Edit, value);
        }

        /// <summary>
        /// Value entered by the user for the second view system.
        /// </summary>
        public Quad2D? ShadingCorrectionFactorsView2Edit
        {
            get => _shadingCorrectionFactorsView2Edit;
            private set => SetEditionProperty(nameof(ShadingCorrectionFactorsView2Edit), ref _shadingCorrectionFactorsView2Edit, value);
        }

        /// <summary>
        /// Date to set
        /// </summary>
        public string ShadingMeasurementDayEdit
        {
            get => _shadingMeasurementDayEdit;
            private set => SetEditionProperty(nameof(ShadingMeasurementDayEdit), ref _shadingMeasurementDayEdit, value);
        }

        /// <summary>
        /// Indicates whether the user can edit the refractive index.
        /// This value is first set based on the permission of the refractive index property.
        /// It may change within the application.
        /// </summary>
        public bool CanEditRefractiveIndex
        {
            get => _canEditRefractiveIndex;
            private set
            {
                // The following test might appear unnecessary because of the SetProperty() function.
                // However, it's more efficient to test it once.
                if (_canEditRefractiveIndex == value)
                    return;
                SetProperty(nameof(CanEditRefractiveIndex), ref _canEditRefractiveIndex, value);
            }
        }

        /// <summary>
        /// Text to be displayed for the first view.
        /// </summary>
        public string FirstViewLabel { get; }

        /// <summary>
        /// Text to be displayed for the second view.
        /// </summary>
        public string SecondViewLabel { get; }

        /// <summary>
        /// Indicates whether there are 2 views (Has2Views==true) or only one (Has2Views==false).
        /// </summary>
        public bool Has2Views { get; }

        /// <summary>
        /// Called when the user tries to copy the shading factors.
        /// </summary>
        public ViewModelCommand CopyShadingFactorsCommand { get; }

        /// <summary>
        /// Called when the user tries to forget the shading factors.
        /// </summary>
        public ViewModelCommand ForgetShadingCommand { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Saves the data from the edition properties to the model.
        /// </summary>
        protected override void SaveToModel()
        {
            // Relies on ValidateRefractiveIndexEdit having passed. Parse uses the current culture,
            // the same as the formatting in LoadModelToEdition.
            Model.RefractiveIndex = double.Parse(RefractiveIndexEdit);
            // Stores a list with no gaps. If only view 2 is set, it lands at index 0, so reloading
            // shows it as view 1.
            Model.ShadingCorrectionFactors = ShadingCorrectionFactorsView1Edit switch
            {
                null => ShadingCorrectionFactorsView2Edit is null ? null
                    : [ShadingCorrectionFactorsView2Edit.Value],
                not null => ShadingCorrectionFactorsView2Edit is null ? [ShadingCorrectionFactorsView1Edit.Value]
                    : [ShadingCorrectionFactorsView1Edit.Value, ShadingCorrectionFactorsView2Edit.Value],
            };
            // The NoDate text stands for no date. Any other text must parse as a date.
            Model.ShadingMeasurementDay = ShadingMeasurementDayEdit == NoDate ? null : DateOnly.Parse(ShadingMeasurementDayEdit);

            base.SaveToModel();
        }

        /// <summary>
        /// Loads the data from the model to the edition properties.
        /// </summary>
        protected override void LoadModelToEdition()
        {
            // Formats to at most three decimals, the same precision ValidateRefractiveIndexEdit
            // requires.
            this.RefractiveIndexEdit = $"{Model.RefractiveIndex:0.###}";
            // A list with one entry fills only view 1. A null or empty list leaves both views
            // empty.
            this.ShadingCorrectionFactorsView1Edit = Model.ShadingCorrectionFactors?.Count > 0 ? Model.ShadingCorrectionFactors[0] : null;
            this.ShadingCorrectionFactorsView2Edit = Model.ShadingCorrectionFactors?.Count > 1 ? Model.ShadingCorrectionFactors[1] : null;
            this.ShadingMeasurementDayEdit = Model.ShadingMeasurementDay?.ToString("yyyy-MM-dd") ?? NoDate;

            base.LoadModelToEdition();
        }

        private void CopyShadingFactorsToClipboard()
        {
            // The test needs both views null to return early. When only view 2 is set, the view 1
            // read below is reached with no value.
            if (ShadingCorrectionFactorsView1Edit is null && ShadingCorrectionFactorsView2Edit is null)
            {
                Services.PromptService.ShowInfo("No shading correction factors to copy.");
                return;
            }

            List<Quad2D> list = [ShadingCorrectionFactorsView1Edit.Value];
            if (ShadingCorrectionFactorsView2Edit is not null)
                list.Add(ShadingCorrectionFactorsView2Edit.Value);

            // Copies the factors as a JSON array with one or two entries, in view order.
            Clipboard.SetText(JsonSerializer.Serialize(list));
        }

        private void ForgetShading()
        {
            // Asks first, since the change is saved at once instead of waiting for SaveCommand.
            if (!Services.PromptService.AskYesNoQuestion("Are you sure you want to forget the shading information?"))
                return;

            this.ShadingCorrectionFactorsView1Edit = null;
            this.ShadingCorrectionFactorsView2Edit = null;
            this.ShadingMeasurementDayEdit = NoDate;
            this.Save();
        }

        private string? ValidateRefractiveIndexEdit()
        {
            // Accepts 1.333 to 1.56 with up to three decimals.
            return RefractiveIndexEdit.Validate("RefractiveIndex", 3, 1.333, 1.56);
        }

        protected override void OnModelPermissionChanged()
        {
            base.OnModelPermissionChanged();
            // Editing is allowed only while the model's RefractiveIndex is not frozen. This runs
            // again each time the permission changes.
            CanEditRefractiveIndex = !Model.IsPropertyFrozen(nameof(Model.RefractiveIndex));
        }
        #endregion
    }
}
