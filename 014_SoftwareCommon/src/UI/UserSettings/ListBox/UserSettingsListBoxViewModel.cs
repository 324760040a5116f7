using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;

namespace SoftwareCommon.UI.UserSettings.ListBox;

/// <summary>
/// A list of named user settings items: one edit form per item, a selection, and commands to
/// add and remove items. Items are renamed through their own <c>NameEdit</c> and Save.
/// </summary>
public class UserSettingsListBoxViewModel<TSettings, TViewModel> : BaseViewModel
    where TSettings : UserSettingsItem
    where TViewModel : UserSettingsItemViewModel<TSettings>
{
    private readonly UserSettingsList<TSettings> _modelList;
    private TViewModel? _selectedItem;

    /// <param name="modelList">The list edited.</param>
    /// <param name="services">Passed to the item view models.</param>
    /// <param name="conversionManager">Not used by the list box.</param>
    /// <param name="viewModelFactory">Creates an item's view model; without it the view model is
    /// created by its (model, services) constructor.</param>
    public UserSettingsListBoxViewModel(UserSettingsList<TSettings> modelList, AppServices services,
                                        UserSettingsConversionManager? conversionManager = null,
                                        Func<TSettings, TViewModel>? viewModelFactory = null)
    {
        _modelList = modelList;
        viewModelFactory ??= model => (TViewModel)Activator.CreateInstance(typeof(TViewModel), model, services)!;
        Items = new UserSettingsObservableCollection<TSettings, TViewModel>(modelList, viewModelFactory);
        AddCommand = new ViewModelCommand(Add);
        RemoveCommand = new ViewModelCommand(Remove);
        RemoveCommand.Disable(nameof(SelectedItem));
    }

    public UserSettingsObservableCollection<TSettings, TViewModel> Items { get; }

    public TViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value)) ValidateCommands();
        }
    }

    public ViewModelCommand AddCommand { get; }

    public ViewModelCommand RemoveCommand { get; }

    /// <summary>
    /// Adds an item with a generated name and selects it.
    /// </summary>
    public void Add()
    {
        var model = _modelList.AddNewItem(null);
        Update();
        SelectedItem = Items.GetItem(model.Name);
    }

    /// <summary>
    /// Removes the selected item; the first item is then selected.
    /// </summary>
    public void Remove()
    {
        if (SelectedItem == null) return;
        _modelList.RemoveItem(SelectedItem.Model.Name);
        Update();
        SelectedItem = Items.FirstOrDefault();
    }

    /// <summary>
    /// Follows the model list and updates every item.
    /// </summary>
    public void Update()
    {
        Items.Update();
        if (_selectedItem != null && !Items.Contains(_selectedItem))
            SelectedItem = null;
        foreach (var item in Items)
            item.Update();
        ValidateCommands();
    }

    /// <summary>
    /// Refreshes which list commands are enabled.
    /// </summary>
    protected virtual void ValidateCommands()
    {
        RemoveCommand.SetEnable(SelectedItem != null, nameof(SelectedItem));
    }
}
