using System.Collections.Immutable;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace SoftwareCommon.UI.UserSettings;

/// <summary>
/// Edit form of one named item of a <see cref="UserSettingsList{T}"/>. The item is renamed by
/// editing <see cref="NameEdit"/> and saving; a name that the sibling items already use is
/// rejected.
/// </summary>
public abstract class UserSettingsItemViewModel<TSettings> : BaseEditionViewModel<TSettings> where TSettings : UserSettingsItem
{
    private string _name;
    private string _nameEdit;

    protected UserSettingsItemViewModel(TSettings model, AppServices services) : base(model)
    {
        Services = services;
        _name = model.Name;
        _nameEdit = model.Name;
        RegisterProperty(nameof(NameEdit), ValidateNameEdit, [SaveCommand]);
    }

    protected AppServices Services { get; }

    /// <summary>
    /// The saved name of the item.
    /// </summary>
    public string Name
    {
        get => _name;
        private set => SetProperty(ref _name, value);
    }

    public string NameEdit
    {
        get => _nameEdit;
        set => SetEditionProperty(ref _nameEdit, value);
    }

    protected virtual string? ValidateNameEdit()
    {
        return UserSettingsItem.ValidateName(Model.Parent?.Names ?? ImmutableList<string>.Empty, Name, NameEdit);
    }

    protected override void SaveToModel()
    {
        Model.Name = NameEdit;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        NameEdit = Model.Name;
        base.LoadModelToEdition();
    }

    protected override void OnModelChanged()
    {
        Name = Model.Name;
        base.OnModelChanged();
    }
}
