/*
 * Edits position alignment user settings through a buffer. TranslationZEdit and EnableEdit hold
 * the text and flag being edited, while Enable mirrors the saved model value. LoadModelToEdition
 * fills the buffer from the model, and SaveToModel parses it back. TranslationZEdit is registered
 * with a validator tied to SaveCommand.
 */
using IlluminationModule.Models.Settings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings;
using System.Collections.Immutable;

namespace IlluminationModule.UI
{
    public class PositionAlignmentSettingsViewModel : UserSettingsItemViewModel<PositionAlignmentUserSettings>
    {
        private string _translationZEdit;
        private bool _enable;
        private bool _enableEdit;

        public PositionAlignmentSettingsViewModel(PositionAlignmentUserSettings model, AppServices services) : base(model, services)
        {
            RegisterProperty(nameof(TranslationZEdit), ValidateTranslationZEdit, ImmutableList.Create(SaveCommand));
        }

        public string TranslationZEdit
        {
            get => _translationZEdit;
            set
            {
                if (_translationZEdit == value) return;

                SetEditionProperty(nameof(TranslationZEdit), ref _translationZEdit, value);
            }
        }

        public bool Enable
        {
            get => _enable;
            set
            {
                if (_enable == value) return;

                SetProperty(nameof(Enable), ref _enable, value);
            }
        }

        public bool EnableEdit
        {
            get => _enableEdit;
            set
            {
                if (_enableEdit == value) return;

                SetEditionProperty(nameof(EnableEdit), ref _enableEdit, value);
            }
        }

        protected override void SaveToModel()
        {
            // The edited text is turned into a number by ParseDoubleArithmetic, and the model
            // fields are written before base.SaveToModel runs.
            Model.TranslationZ = SoftwareCommon.Utilities.Number.ParseDoubleArithmetic(TranslationZEdit);
            Model.Enable = EnableEdit;

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // The 0.# format rounds to one decimal: a stored 3.14 loads as 3.1, so saving without
            // edits writes back 3.1, while 5 loads as 5.
            TranslationZEdit = $"{Model.TranslationZ:0.#}";
            EnableEdit = Model.Enable;

            base.LoadModelToEdition();
        }

        protected override void OnModelChanged()
        {
            Enable = Model.Enable;

            base.OnModelChanged();
        }

        private string ValidateTranslationZEdit()
        {
            // Checks the raw text through Number.ValidateArithmetic, passing the unit µm and the
            // values 1, -20 and 20.
            return SoftwareCommon.Utilities.Number.ValidateArithmetic(_translationZEdit, "µm", 1, -20, 20);
        }
    }
}
