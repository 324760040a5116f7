using System.Collections;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Base of edit forms. Edit properties are registered with a validator; an invalid property is
/// reported through <see cref="INotifyDataErrorInfo"/>, disables the commands registered with it,
/// and blocks <see cref="Save"/>. Edits mark the form (and its parent editor) modified until
/// Save or Cancel. Child editors report their errors on a property of this editor and are saved,
/// cancelled and updated with it.
/// </summary>
public abstract class BaseEditionViewModel : BaseViewModel, INotifyDataErrorInfo
{
    private sealed record PropertyRegistration(Func<string?> Validator, IImmutableList<ViewModelCommand> Commands,
                                               IImmutableList<string> DependentProperties);

    private sealed record ChildEditor(BaseEditionViewModel Editor, string PropertyName, string ErrorMessage);

    private readonly Dictionary<string, PropertyRegistration> _properties = new();
    private readonly Dictionary<string, string> _errors = new();
    private readonly List<ChildEditor> _children = new();
    private BaseEditionViewModel? _parent;
    private bool _isLoading;
    private bool _isModified;

    /// <summary>
    /// The typed model is kept by <see cref="BaseEditionViewModel{T}"/>; an editor without a model
    /// (null) is loaded and saved by its parent editor.
    /// </summary>
    protected BaseEditionViewModel(object? model)
    {
        SaveCommand = new ViewModelCommand(Save);
    }

    public ViewModelCommand SaveCommand { get; }

    /// <summary>
    /// True once an edit was made that is neither saved nor cancelled.
    /// </summary>
    public bool IsModified
    {
        get => _isModified;
        private set => SetProperty(ref _isModified, value);
    }

    public bool HasErrors => _errors.Count > 0 || _children.Any(child => child.Editor.HasErrors);

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
    {
        var errors = new List<string>();
        if (propertyName != null && _errors.TryGetValue(propertyName, out var error))
            errors.Add(error);
        errors.AddRange(_children.Where(child => child.PropertyName == propertyName && child.Editor.HasErrors)
                                 .Select(child => child.ErrorMessage));
        return errors;
    }

    /// <summary>
    /// Validator for properties that are never invalid but revalidate others.
    /// </summary>
    protected static string? BlankValidator() => null;

    protected void RegisterProperty(string propertyName, Func<string?> validator)
        => Register(propertyName, validator, ImmutableList<ViewModelCommand>.Empty, ImmutableList<string>.Empty);

    /// <summary>
    /// The commands are disabled while the property is invalid.
    /// </summary>
    protected void RegisterProperty(string propertyName, Func<string?> validator, IImmutableList<ViewModelCommand> commands)
        => Register(propertyName, validator, commands, ImmutableList<string>.Empty);

    /// <summary>
    /// The dependent properties are revalidated whenever this property is edited.
    /// </summary>
    protected void RegisterProperty(string propertyName, Func<string?> validator, IImmutableList<string> dependentProperties)
        => Register(propertyName, validator, ImmutableList<ViewModelCommand>.Empty, dependentProperties);

    private void Register(string propertyName, Func<string?> validator, IImmutableList<ViewModelCommand> commands,
                          IImmutableList<string> dependentProperties)
    {
        _properties[propertyName] = new PropertyRegistration(validator, commands, dependentProperties);
    }

    /// <summary>
    /// The child editor's errors are reported on <paramref name="propertyName"/> with
    /// <paramref name="errorMessage"/>; its edits mark this editor modified.
    /// </summary>
    protected void RegisterChildEditor(BaseEditionViewModel childEditor, string propertyName, string errorMessage)
    {
        childEditor._parent = this;
        _children.Add(new ChildEditor(childEditor, propertyName, errorMessage));
        if (childEditor.HasErrors) OnErrorsChanged(propertyName);
    }

    protected void SetEditionProperty<T>(string propertyName, ref T field, T value)
    {
        if (!SetProperty(ref field, value, propertyName)) return;

        ValidateProperty(propertyName);
        if (_properties.TryGetValue(propertyName, out var registration))
        {
            foreach (var dependentProperty in registration.DependentProperties)
                ValidateProperty(dependentProperty);
        }

        OnDirty();
    }

    protected void SetEditionProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        => SetEditionProperty(propertyName!, ref field, value);

    protected void ValidateProperty(string propertyName)
    {
        if (!_properties.TryGetValue(propertyName, out var registration)) return;

        string? error = registration.Validator();
        foreach (var command in registration.Commands)
            command.SetEnable(error == null, propertyName);

        _errors.TryGetValue(propertyName, out var oldError);
        if (error == oldError) return;
        if (error == null) _errors.Remove(propertyName);
        else _errors[propertyName] = error;
        OnErrorsChanged(propertyName);
    }

    protected void ValidateAll()
    {
        foreach (var propertyName in _properties.Keys.ToList())
            ValidateProperty(propertyName);
    }

    /// <summary>
    /// Marks the edition modified, for changes that do not go through SetEditionProperty.
    /// Changes made while loading from the model do not count.
    /// </summary>
    protected void OnDirty()
    {
        if (IsLoading) return;
        IsModified = true;
        _parent?.OnDirty();
    }

    /// <summary>
    /// Applies a model-driven reload of some fields without marking the edition modified, so edits
    /// in progress on other fields are kept.
    /// </summary>
    protected void TryPartialLoadModelToEdition(Action load)
    {
        bool wasLoading = _isLoading;
        _isLoading = true;
        try
        {
            load();
        }
        finally
        {
            _isLoading = wasLoading;
        }
    }

    /// <summary>
    /// Writes the edition (this editor's and its children's) to the model, unless an edit is invalid.
    /// </summary>
    public void Save()
    {
        if (HasErrors) return;
        SaveTree();
    }

    /// <summary>
    /// Drops the edits: the edition (this editor's and its children's) is reloaded from the model.
    /// </summary>
    public void Cancel()
    {
        foreach (var child in _children)
            child.Editor.Cancel();
        Load();
    }

    /// <summary>
    /// Polled by the owner; passes the update down to the child editors.
    /// </summary>
    public virtual void Update()
    {
        foreach (var child in _children)
            child.Editor.Update();
    }

    protected virtual void SaveToModel() { }

    protected virtual void LoadModelToEdition() { }

    protected virtual void OnModelChanged() { }

    protected virtual void OnModelPermissionChanged() { }

    /// <summary>
    /// Loads this editor from its model; the edition is then validated and no longer modified.
    /// </summary>
    private protected void Load()
    {
        TryPartialLoadModelToEdition(LoadModelToEdition);
        ValidateAll();
        // A parent may load values into editors that have no model of their own.
        foreach (var child in _children)
            child.Editor.ValidateAll();
        IsModified = false;
    }

    private void SaveTree()
    {
        foreach (var child in _children)
            child.Editor.SaveTree();
        SaveToModel();
        IsModified = false;
    }

    private bool IsLoading => _isLoading || (_parent?.IsLoading ?? false);

    private void OnErrorsChanged(string propertyName)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        OnPropertyChanged(nameof(HasErrors));
        if (_parent == null) return;
        foreach (var child in _parent._children.Where(child => child.Editor == this).ToList())
            _parent.OnErrorsChanged(child.PropertyName);
    }
}
