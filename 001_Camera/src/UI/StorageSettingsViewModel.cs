/*
 * Backs the storage settings editor. Each edit property mirrors a field of the StorageUserSettings
 * model: LoadModelToEdition copies it in and SaveToModel writes it back. The offered compression
 * methods depend on the chosen format and on whether the camera device reports Jetraw as usable.
 * The list is recomputed when the format changes or when Update sees that availability change.
 * When the list loses the current selection, the selection falls back to the model's value if that
 * is still offered, and otherwise to none, which validation then reports.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Camera.Models.Settings;
using Camera.Services.Devices;
using Camera.UI.Core;
using ImageIO.Models;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using CompressionMethod = ImageIO.Models.CompressionMethod;

namespace Camera.UI;

public class StorageSettingsViewModel : UserSettingsItemViewModel<StorageUserSettings>
{
    public static readonly IImmutableList<ImageFormat> AcquisitionFormats = [.. ImageFormatExtensions.GetStorableFormats()];

    private readonly CameraDevice _cameraDevice;

    /// <summary>
    /// This starts as true, so Jetraw is offered until the first Update finds that the device
    /// cannot use it.
    /// </summary>
    private bool _canUseJetrawCompression = true;
    private string _pathEdit = null!;
    private ImageFormat _formatEdit;
    private IImmutableList<CompressionMethod> _compressionMethods = null!;
    private CompressionMethod? _compressionEdit;
    private bool _projectEdit;
    private bool _autosaveEdit;
    private bool _savePyramidEdit;

    public StorageSettingsViewModel(StorageUserSettings model, AppServices services, CameraDevice cameraDevice) : base(model, services)
    {
        _cameraDevice = cameraDevice;

        // Path and compression are the only validated edits, and both are registered with
        // SaveCommand.
        RegisterProperty(nameof(PathEdit), ValidatePathEdit, [SaveCommand]);
        RegisterProperty(nameof(CompressionEdit), ValidateCompressionEdit, [SaveCommand]);

        // This runs before any model is loaded, so the first list comes from the default
        // FormatEdit value.
        UpdateCompressionMethods();
    }

    public string PathEdit
    {
        get => _pathEdit;
        set
        {
            // Skipping equal values keeps SetEditionProperty from being called when nothing
            // changed; the other edit setters follow the same pattern.
            if (_pathEdit == value)
            {
                return;
            }

            SetEditionProperty(nameof(PathEdit), ref _pathEdit, value);
        }
    }

    public ImageFormat FormatEdit
    {
        get => _formatEdit;
        set
        {
            if (_formatEdit == value)
            {
                return;
            }

            SetEditionProperty(nameof(FormatEdit), ref _formatEdit, value);
            // The new format may support different compressions, so the list and the current
            // selection are refreshed right after the format is stored.
            UpdateCompressionMethods();
        }
    }

    public IImmutableList<CompressionMethod> CompressionMethods
    {
        get => _compressionMethods;
        private set => SetProperty(nameof(CompressionMethods), ref _compressionMethods, value);
    }

    public CompressionMethod? CompressionEdit
    {
        get => _compressionEdit;
        set
        {
            if (_compressionEdit == value)
            {
                return;
            }
            SetEditionProperty(nameof(CompressionEdit), ref _compressionEdit, value);
        }
    }

    public bool ProjectEdit
    {
        get => _projectEdit;
        set
        {
            if (_projectEdit == value)
            {
                return;
            }

            SetEditionProperty(nameof(ProjectEdit), ref _projectEdit, value);
        }
    }

    public bool AutosaveEdit
    {
        get => _autosaveEdit;
        set
        {
            if (_autosaveEdit == value)
            {
                return;
            }

            SetEditionProperty(nameof(AutosaveEdit), ref _autosaveEdit, value);
        }
    }

    public bool SavePyramidEdit
    {
        get => _savePyramidEdit;
        set
        {
            if (_savePyramidEdit == value)
            {
                return;
            }

            SetEditionProperty(nameof(SavePyramidEdit), ref _savePyramidEdit, value);
        }
    }

    public override void Update()
    {
        base.Update();
        // Availability is polled on every Update, but the list is rebuilt only when it differs
        // from the cached flag.
        if (_cameraDevice.CanUseJetraw != _canUseJetrawCompression)
        {
            _canUseJetrawCompression = _cameraDevice.CanUseJetraw;
            UpdateCompressionMethods();
        }
    }

    protected override void SaveToModel()
    {
        Model.Path = PathEdit;
        Model.Format = FormatEdit;
        // Value throws if no compression is selected; ValidateCompressionEdit reports that state
        // as an error.
        Model.Compression = CompressionEdit!.Value;
        Model.Project = ProjectEdit;
        Model.Autosave = AutosaveEdit;
        Model.SavePyramid = SavePyramidEdit;

        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        PathEdit = Model.Path;
        FormatEdit = Model.Format;
        // FormatEdit was set just above, so this check uses the loaded format's list; a stored
        // compression that is not offered becomes null.
        CompressionEdit = CompressionMethods.Contains(Model.Compression) ? Model.Compression : null;
        ProjectEdit = Model.Project;
        AutosaveEdit = Model.Autosave;
        SavePyramidEdit = Model.SavePyramid;

        base.LoadModelToEdition();
    }

    private void UpdateCompressionMethods()
    {
        IImmutableList<CompressionMethod> compressionMethods = FormatEdit.GetSupportedCompressionMethods();
        if (!_canUseJetrawCompression)
        {
            compressionMethods = [.. compressionMethods.Where(c => c != CompressionMethod.Jetraw)];
        }

        CompressionMethods = compressionMethods;
        // A null selection stays null here; only a selection that is no longer offered gets
        // replaced.
        if (CompressionEdit is not null)
        {
            if (!CompressionMethods.Contains(CompressionEdit.Value))
            {
                // For example, switching to a format without the selected method picks the model's
                // saved method if the new list has it, and otherwise clears the selection.
                CompressionEdit = CompressionMethods.Contains(Model.Compression) ? Model.Compression : null;
            }
        }
    }


    private string? ValidatePathEdit()
    {
        if (!Directory.Exists(PathEdit))
        {
            return "Specified directory does not exist.";
        }

        return null;
    }

    private string? ValidateCompressionEdit()
    {
        if (CompressionEdit is null)
        {
            return "Compression method is not selected.";
        }

        // This applies the Jetraw rule directly in validation, independently of the list
        // filtering.
        if (CompressionEdit == CompressionMethod.Jetraw && !_canUseJetrawCompression)
        {
            return "Jetraw compression is not available.";
        }

        return null;
    }
}
