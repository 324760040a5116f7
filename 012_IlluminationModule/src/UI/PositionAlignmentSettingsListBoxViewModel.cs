using IlluminationModule.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;

namespace IlluminationModule.UI
{
    /// <summary>
    /// View model for a list box (and its items) used for basic edition of <see cref="PositionAlignmentUserSettings"/> objects.
    /// </summary>
    public class PositionAlignmentSettingsListBoxViewModel :
        UserSettingsListBoxViewModel<PositionAlignmentUserSettings, PositionAlignmentSettingsViewModel>
    {
        /// <summary>
        /// Constructs a new instance of <see cref="PositionAlignmentSettingsListBoxViewModel"/>.
        /// </summary>
        /// <param name="modelList">
        /// List of objects for which this object will contain the view models.
        /// </param>
        /// <param name="services">
        /// Various services available for the application to work.
        /// </param>
        /// <param name="conversionManager">
        /// Optional manager responsible for updating <paramref name="modelList"/> to match
        /// the version of <paramref name="services"/>.
        /// If not provided the list will not be converted.
        /// </param>
        public PositionAlignmentSettingsListBoxViewModel(UserSettingsList<PositionAlignmentUserSettings> modelList,
            MicroscopeAppServices services, UserSettingsConversionManager? conversionManager = null)
            : base(
                modelList, services, conversionManager)
        {
            EnableAllCommand = new ViewModelCommand(EnableAll);
            DisableAllCommand = new ViewModelCommand(DisableAll);
        }

        /// <summary>
        /// Set all settings to enable.
        /// </summary>
        public ViewModelCommand EnableAllCommand { get; }

        /// <summary>
        /// Resets all settings to disable.
        /// </summary>
        public ViewModelCommand DisableAllCommand { get; }

        /// <summary>
        /// Set all settings to enable.
        /// </summary>
        public void EnableAll()
        {
            // Writes straight to each model rather than through the edit fields.
            foreach (var item in Items)
            {
                // Any edits the user had not saved on the item are thrown away.
                item.Model.Enable = true;
                // Cancel reloads the edit fields from the model, so the checkbox shows the new
                // flag and the item is no longer in a modified state.
                item.Cancel();
            }
        }

        /// <summary>
        /// Set all settings to disable.
        /// </summary>
        public void DisableAll()
        {
            foreach (var item in Items)
            {
                // As in EnableAll, the flag goes to the model first and Cancel then refreshes the
                // item's display.
                item.Model.Enable = false;
                item.Cancel();
            }
        }
    }
}
