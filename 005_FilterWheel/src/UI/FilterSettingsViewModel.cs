using System;
using FilterWheel.Models;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace FilterWheel.UI
{
    /// <summary>
    /// View model of one named filter. The slot is edited as text and only written to the model on
    /// save.
    /// </summary>
    public class FilterSettingsViewModel : UserSettingsItemViewModel<FilterUserSettings>
    {
        private string _positionEdit = "";
        private int _position;
        private bool _canEditPosition;

        public FilterSettingsViewModel(FilterUserSettings model, AppServices services) : base(model, services)
        {
            // An invalid slot blocks saving.
            RegisterProperty(nameof(PositionEdit), ValidatePositionEdit, [SaveCommand]);
        }

        public string PositionEdit
        {
            get => _positionEdit;
            set
            {
                if (_positionEdit == value) return;

                SetEditionProperty(nameof(PositionEdit), ref _positionEdit, value);
            }
        }

        /// <summary>
        /// The saved slot, shown in the list while PositionEdit holds the pending edit.
        /// </summary>
        public int Position
        {
            get => _position;
            private set
            {
                if (_position == value) return;

                SetProperty(ref _position, value);
            }
        }

        public bool CanEditPosition
        {
            get => _canEditPosition;
            private set
            {
                if (_canEditPosition == value) return;

                SetProperty(ref _canEditPosition, value);
            }
        }

        protected override void SaveToModel()
        {
            // A frozen slot is never written back.
            if (CanEditPosition)
            {
                Model.Position = Number.ParseIntArithmetic(PositionEdit);
            }

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            PositionEdit = Convert.ToString(Model.Position);

            base.LoadModelToEdition();
        }

        protected override void OnModelChanged()
        {
            Position = Model.Position;

            base.OnModelChanged();
        }

        protected override void OnModelPermissionChanged()
        {
            CanEditPosition = !Model.IsPropertyFrozen(nameof(Model.Position));

            base.OnModelPermissionChanged();
        }

        private string? ValidatePositionEdit()
        {
            // Slots are whole numbers from 1; the driver checks the upper end when moving.
            return Number.ValidateArithmetic(_positionEdit, "", 0, min: 1);
        }
    }
}
