using System.Collections.ObjectModel;
using SoftwareCommon.Models.Settings.UserSettings;

namespace SoftwareCommon.UI.UserSettings.ListBox;

/// <summary>
/// View models of the items of a user settings list, in the list's order. <see cref="Update"/>
/// follows the list: a view model is created for each new item and dropped with its item.
/// </summary>
public class UserSettingsObservableCollection<TSettings, TViewModel> : ObservableCollection<TViewModel>
    where TSettings : UserSettingsItem
    where TViewModel : UserSettingsItemViewModel<TSettings>
{
    private readonly IUserSettingsList<TSettings> _modelList;
    private readonly Func<TSettings, TViewModel> _viewModelFactory;
    private int? _structureVersion;
    private int? _namesVersion;

    public UserSettingsObservableCollection(IUserSettingsList<TSettings> modelList, Func<TSettings, TViewModel> viewModelFactory)
    {
        _modelList = modelList;
        _viewModelFactory = viewModelFactory;
        Update();
    }

    /// <summary>
    /// Raised when an item of the list was renamed (or added or removed).
    /// </summary>
    public event EventHandler? NamesChanged;

    /// <returns>The view model of the item named <paramref name="name"/>, or null.</returns>
    public TViewModel? GetItem(string? name)
    {
        return name == null ? null : this.FirstOrDefault(item => item.Model.Name == name);
    }

    /// <summary>
    /// Sorts the model list, then the view models.
    /// </summary>
    public void Sort(IComparer<TSettings> comparer)
    {
        ((UserSettingsList<TSettings>)_modelList).Sort(comparer);
        Update();
    }

    public void Update()
    {
        int structureVersion = _modelList.StructureModifiedVersion;
        if (structureVersion != _structureVersion)
        {
            _structureVersion = structureVersion;
            var models = _modelList.GetItems();
            for (int i = 0; i < models.Count; i++)
            {
                int index = IndexOfModel(models[i], i);
                if (index < 0) Insert(i, _viewModelFactory(models[i]));
                else if (index != i) Move(index, i);
            }

            // What is left past the list's items belongs to removed items.
            while (Count > models.Count)
                RemoveAt(Count - 1);
        }

        int namesVersion = _modelList.NamesModifiedVersion;
        if (namesVersion != _namesVersion)
        {
            _namesVersion = namesVersion;
            NamesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private int IndexOfModel(TSettings model, int startIndex)
    {
        for (int i = startIndex; i < Count; i++)
        {
            if (ReferenceEquals(this[i].Model, model)) return i;
        }

        return -1;
    }
}
