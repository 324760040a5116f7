using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings.ListBox;

namespace SoftwareCommon.UI.UserSettings;

/// <summary>
/// Items of any user settings list, shown by name only (e.g. as menu items).
/// </summary>
public class StandardUserSettingsObservableCollection : UserSettingsObservableCollection<UserSettingsItem, StandardUserSettingsItemViewModel>
{
    public StandardUserSettingsObservableCollection(IUserSettingsList<UserSettingsItem> modelList, AppServices services)
        : base(modelList, model => new StandardUserSettingsItemViewModel(model, services))
    {
    }
}

/// <summary>
/// An item of <see cref="StandardUserSettingsObservableCollection"/>: its name and the name edit.
/// </summary>
public class StandardUserSettingsItemViewModel : UserSettingsItemViewModel<UserSettingsItem>
{
    public StandardUserSettingsItemViewModel(UserSettingsItem model, AppServices services) : base(model, services)
    {
    }
}
