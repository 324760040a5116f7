/*
 * Edits the AOI width and height of one camera settings entry as text and checks them against the
 * sensor size given by its creator. LoadModelToEdition fills the text fields from the model, and
 * SaveToModel parses them back into integers. Both validators are registered together with
 * SaveCommand.
 */
using Camera.Models.Settings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;


namespace Camera.UI
{
    public class CameraSettingsViewModel : UserSettingsItemViewModel<CameraUserSettings>
    {
        /// <summary>
        /// Upper bounds for the two AOI edits, fixed at construction from the device's sensor size.
        /// </summary>
        readonly int _sensorWidth;
        readonly int _sensorHeight;
        string _aoiWidthEdit = null!;
        string _aoiHeightEdit = null!;

        public CameraSettingsViewModel(CameraUserSettings model, AppServices services,
            int sensorWidth, int sensorHeight) : base(model, services)
        {
            _sensorWidth = sensorWidth;
            _sensorHeight = sensorHeight;
            RegisterProperty(nameof(AOIWidthEdit), ValidateAOIWidthEdit,
                [SaveCommand]);
            RegisterProperty(nameof(AOIHeightEdit), ValidateAOIHeightEdit,
                [SaveCommand]);
        }

        /// <summary>
        /// Returning early on an equal value keeps SetEditionProperty from running when nothing
        /// changed.
        /// </summary>
        public string AOIWidthEdit { get => _aoiWidthEdit; set { if (_aoiWidthEdit == value) return; SetEditionProperty(nameof(AOIWidthEdit), ref _aoiWidthEdit, value); } }

        public string AOIHeightEdit { get => _aoiHeightEdit; set { if (_aoiHeightEdit == value) return; SetEditionProperty(nameof(AOIHeightEdit), ref _aoiHeightEdit, value); } }

        protected override void SaveToModel()
        {
            // int.Parse throws on text that is not an integer, so the edit fields must hold values
            // the validators accepted.
            Model.AOIWidth = int.Parse(AOIWidthEdit);
            Model.AOIHeight = int.Parse(AOIHeightEdit);

            base.SaveToModel();
        }


        protected override void LoadModelToEdition()
        {
            AOIWidthEdit = Convert.ToString(Model.AOIWidth)!;
            AOIHeightEdit = Convert.ToString(Model.AOIHeight)!;

            base.LoadModelToEdition();
        }

        private string? ValidateAOIWidthEdit()
        {
            string? result = Number.Validate(AOIWidthEdit, "", 0,
                dMin: 1, dMax: _sensorWidth);

            if (result != null)
                return result;

            // Any message from Number.Validate is returned first; only text that passes is parsed
            // and compared, so with a sensor 2048 wide, 2048 passes this check and 2049 gets the
            // crop message.
            if (int.Parse(AOIWidthEdit) > _sensorWidth)
                return "Crop region is larger than camera sensor.";

            return null;
        }

        private string? ValidateAOIHeightEdit()
        {
            string? result = Number.Validate(AOIHeightEdit, "", 0,
                dMin: 1, dMax: _sensorHeight);

            if (result != null)
                return result;

            // Same rule as the width, checked against the sensor height.
            if (int.Parse(AOIHeightEdit) > _sensorHeight)
                return "Crop region is larger than camera sensor.";

            return null;
        }
    }
}
