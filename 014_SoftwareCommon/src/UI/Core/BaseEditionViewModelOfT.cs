using SoftwareCommon.Models.Core;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Edit form of a model. Model changes are seen through <see cref="IModifiable.ModifiedVersion"/>,
/// polled in <see cref="Update"/>: the first update and every change call OnModelChanged and
/// OnModelPermissionChanged, and reload the edition unless it holds unsaved edits.
/// </summary>
public abstract class BaseEditionViewModel<T> : BaseEditionViewModel where T : class
{
    private int? _modelVersion;

    protected BaseEditionViewModel(T model) : base(model)
    {
        Model = model;
    }

    public T Model { get; }

    public override void Update()
    {
        int version = (Model as IModifiable)?.ModifiedVersion ?? 0;
        if (version != _modelVersion)
        {
            _modelVersion = version;
            OnModelChanged();
            OnModelPermissionChanged();
            if (!IsModified) Load();
        }

        base.Update();
    }
}
