using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeCommon.UI.Core;
using MicroscopeCommon.Utilities;
using ObjectiveBlock.Models.Commands;
using ObjectiveBlock.Models.Settings;
using ObjectiveBlock.Services.BlockExchangeService;
using ObjectiveBlock.UI;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Settings.UserSettings;
using StageXYZ;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ObjectiveBlock
{
    /// <summary>
    /// Component for one objective. Immersion settings come in two sets: the pending set is what
    /// the user edits, and the active set is what the objective values read. The two sets are the
    /// same object except while frozen.
    /// </summary>
    public class ObjectiveBlockComponent : BaseComponent, ICommandExecutorOwner, ICommandExecutor, IUserSettingsOwner
    {
        private const string ImmersionMediumSettingsNamePrefix = "Medium";
        private const string ImmersionMediumSettingsName = "ImmersionMediumSettings";
        private static readonly string ObjectiveDirectoryName = "Objective";

        private MicroscopeApplicationSettings? _applicationSettings;
        private ObjectiveBlockComponentSettings? _settings;
        private ObjectiveBlockObjectiveSettings? _objectiveSettings;
        private ObjectiveBlockViewModel? _viewModel;

        /// <summary>
        /// Points to the same list as _pendingImmersionMediumSettings when not frozen.
        /// FreezeUserSettings swaps it to a clone and UnfreezeUserSettings swaps it back.
        /// </summary>
        private UserSettingsList<ImmersionMediumUserSettings> _activeImmersionMediumSettings;
        /// <summary>
        /// Readonly because the loader fills this instance and the UI edits it in place, so it must
        /// never be replaced.
        /// </summary>
        private readonly UserSettingsList<ImmersionMediumUserSettings> _pendingImmersionMediumSettings;
        private ImmersionMediumUserSettings? _activeCurrentImmersionMedium;
        private ImmersionMediumUserSettings? _pendingCurrentImmersionMedium;
        private bool _isFrozen = false;

        public string ObjectiveBlock { get; private set; } = string.Empty;

        private IImmutableList<string> _availableObjectiveSettings = ImmutableList<string>.Empty;

        /// <summary>
        /// Create a new ObjectiveBlockComponent
        /// </summary>
        public ObjectiveBlockComponent()
        {
            _pendingImmersionMediumSettings = new(ImmersionMediumSettingsNamePrefix);
            _pendingImmersionMediumSettings.SetOwner(this);
            // Pending and active start as the same list, so edits take effect at once until a
            // freeze.
            _activeImmersionMediumSettings = _pendingImmersionMediumSettings;
        }

        public ICommandExecutor CommandExecutor => this;

        public IImmutableList<Type> CommandsType => [
            typeof(GetObjectiveBlockInfoCommand),
            typeof(SetShadingCommand),
        ];


        /// <summary>
        /// The settings for the immersion media.
        /// 
        /// Warning: You should use the CurrentImmersionMedium method (like <see cref="RefractiveIndex"/>) instead of using ImmersionMediumSettings directly.
        /// </summary>
        public UserSettingsList<ImmersionMediumUserSettings> ImmersionMediumSettings => _pendingImmersionMediumSettings;

        #region The objective

        /// <summary>
        /// The name of the objective.
        /// 
        /// It is the name of the settings file, the name of the UI toggle button, ...
        /// </summary>
        public string Objective => _objectiveSettings!.Objective;

        /// <summary>
        /// Indicates whether the objective is multi-immersion or not.
        /// </summary>
        public bool IsMultiImmersion => _objectiveSettings!.IsMulti;

        /// <summary>
        /// The view options for this objective.
        /// </summary>
        public ViewOptions AvailableViews => _objectiveSettings!.Views;

        /// <summary>
        /// Indicates whether the objective can do photomanipulation or not.
        /// </summary>
        public bool CanPhotomanipulate => _objectiveSettings!.CanPhotomanipulate;

        /// <summary>
        /// The "Reference RI" corresponds to the RI value for which the parfocality of the detection part, the tube lens and the objective is
        /// guaranteed.
        /// 
        /// Using the detection path of the system to image an object whose RI is different than the "reference RI" would result in significant aberrations.
        /// 
        /// RI: refractive indice
        /// </summary>
        public double? IlluminationMagnification => _objectiveSettings?.IlluminationReferenceRI is null ? _objectiveSettings?.IlluminationMagnification
            : _objectiveSettings.IlluminationMagnification / _objectiveSettings.IlluminationReferenceRI * _activeCurrentImmersionMedium?.RefractiveIndex;

        /// <summary>
        /// Actual magnification for the detection.
        /// 
        /// The "Reference RI" corresponds to the RI value for which the parfocality of the detection part, the tube lens and the objective is
        /// guaranteed.
        /// 
        /// Using the detection path of the system to image an object whose RI is different than the "reference RI" would result in significant aberrations.
        /// 
        /// (Uses <see cref="RefractiveIndex"/>)
        /// </summary>
        public double? DetectionMagnification => _objectiveSettings?.DetectionReferenceRI is null ? _objectiveSettings?.DetectionMagnification
            : _objectiveSettings.DetectionMagnification / _objectiveSettings.DetectionReferenceRI * _activeCurrentImmersionMedium?.RefractiveIndex;

        /// <summary>
        /// Current numerical aperture.
        /// 
        /// The "Reference RI" corresponds to the RI value for which the parfocality of the detection part, the tube lens and the objective is
        /// guaranteed.
        /// 
        /// Using the detection path of the system to image an object whose RI is different than the "reference RI" would result in significant aberrations.
        /// 
        /// RI: refractive indice
        /// 
        /// Uses <see cref="RefractiveIndex"/>.
        /// </summary>
        public double? DetectionNumericalAperture => _objectiveSettings?.DetectionReferenceRI is null ? _objectiveSettings?.DetectionNumericalAperture
            : _objectiveSettings.DetectionNumericalAperture / _objectiveSettings.DetectionReferenceRI * _activeCurrentImmersionMedium?.RefractiveIndex;

        #endregion

        #region The current immersion medium

        /// <summary>
        /// The immersion medium currently selected for the Objective.
        /// Setting it tells the microscope which immersion it is. It changes what the other properties return.
        /// 
        /// Do not create new ImmersionMedium objects, always pick one from <see cref="ImmersionMediumSettings"/> so you're sure CurrentMedium points to some
        /// object in ImmersionMediumSettings.
        /// </summary>
        public string? PendingCurrentImmersionMedium
        {
            // The getter can write. CheckCurrentImmersionMedium may reset the selection to null if
            // the medium was removed or replaced in the list.
            get
            {
                lock (ObjectLock)
                {
                    this.CheckCurrentImmersionMedium();
                    return _pendingCurrentImmersionMedium?.Name;
                }
            }
            private set
            {
                lock (ObjectLock)
                {
                    // An unknown or null name gives no item, which clears the selection.
                    ImmersionMediumUserSettings? newSettings = _pendingImmersionMediumSettings.GetItem(value);
                    SetProperty(ref _pendingCurrentImmersionMedium, newSettings);

                    // While frozen, only the pending selection moves. The active one stays on the
                    // frozen copy until UnfreezeUserSettings.
                    if (!_isFrozen)
                    {
                        // Immediate effect until user settings are frozen
                        SetProperty(ref _activeCurrentImmersionMedium, newSettings);
                    }
                }
            }
        }

        /// <summary>
        /// The active immersion medium can be changed when the user settings are frozen as an effect started when the settings are unfrozen.
        /// (Used while a microscope job is running)
        /// 
        /// Use this property to access the current refractive index, shading, ...
        /// </summary>
        public string? ActiveCurrentImmersionMedium
        {
            get
            {
                lock (ObjectLock)
                {
                    this.CheckCurrentImmersionMedium();
                    return _activeCurrentImmersionMedium?.Name;
                }
            }
        }

        // Unit: no unit
        public double? RefractiveIndex
        {
            get
            {
                lock (ObjectLock)
                {
                    return _activeCurrentImmersionMedium?.RefractiveIndex;
                }
            }
        }

        /// <summary>
        /// Reads the active medium, so a running job keeps the factors it started with even if the
        /// user edits them.
        /// </summary>
        public IImmutableList<Quad2D>? ShadingCorrectionFactors
        {
            get
            {
                lock (ObjectLock)
                {
                    return _activeCurrentImmersionMedium?.ShadingCorrectionFactors;
                }
            }
        }

        #endregion

        #region User settings management

        /// <summary>
        /// Indicates whether there are pending changes to <see cref="ImmersionMediumSettings"/> or <see cref="PendingCurrentImmersionMedium"/>.
        /// </summary>
        public bool HasPendingChanges => _pendingImmersionMediumSettings.ModifiedVersion != _activeImmersionMediumSettings.ModifiedVersion
            || _pendingCurrentImmersionMedium?.ModifiedVersion != _activeCurrentImmersionMedium?.ModifiedVersion;

        #endregion

        #region Methods that override BaseComponent

        /// <summary>
        /// Loads the settings for this component.
        /// Returns an error message when the operation fails.
        /// </summary>
        public override string? Initialize(string name, string label, MicroscopeCommon.Services.MicroscopeAppServices services)
        {
            if (base.Initialize(name, label, services) is string error)
                return error;

            // Loaded first because DefaultObjective is read below.
            if ((error = services.SettingsManager.LoadApplicationSettings(out _applicationSettings)) is not null)
                return $"Application settings are invalid: {error}";

            if ((error = services.SettingsManager.LoadComponentSettings(name, out _settings)) is not null)
                return $"Settings are invalid: {error}";
            // Must succeed before IsMultiImmersion is used below, since that property dereferences
            // _objectiveSettings without a check.
            if ((error = services.SettingsManager.LoadObjectiveSettings(name, out _objectiveSettings, false)) is not null)
                return $"Objective settings are invalid: {error}";
            // Fills the pending list in place. The active list is the same object at this point,
            // so it is filled too.
            if ((error = services.SettingsManager.LoadUserSettingsList(name, ImmersionMediumSettingsName, _pendingImmersionMediumSettings, isObjective: true)) is not null)
                return $"Immersion medium settings are invalid: {error}";


            // Must come after the loads above, because _applicationSettings is only set by
            // LoadApplicationSettings.
            this.ObjectiveBlock = _applicationSettings.DefaultObjective;
            // A multi-immersion objective starts with no medium selected. If the list is empty,
            // FirstOrDefault gives null and no medium is selected either.
            if (!this.IsMultiImmersion)
            {
                // A single-immersion objective uses the first available medium.
                this.PendingCurrentImmersionMedium = ImmersionMediumSettings.Names.FirstOrDefault();
            }

            // Load available objectives
            string objectiveSettingsDir = Path.Combine(services.PathManager.AppSettingsDirectory, ObjectiveDirectoryName);
            // A missing directory throws instead of returning an error string, unlike the settings
            // failures above.
            if (!Directory.Exists(objectiveSettingsDir))
                throw new DirectoryNotFoundException("Objective settings directory not found: " + objectiveSettingsDir);
            // The list holds each subdirectory's name, one per objective.
            _availableObjectiveSettings = Directory.GetDirectories(objectiveSettingsDir).Select(Path.GetFileName).ToImmutableArray()!;

            return null;
        }

        /// <summary>
        /// Finds the stage the block exchange moves and builds the view model.
        /// Returns an error message when the stage is not found.
        /// </summary>
        public override string? LoadDependencies(IImmutableList<IComponent> components)
        {
            string? error;
            if ((error = base.LoadDependencies(components)) is not null)
                return error;

            if (components.FirstOrDefault(c => c.Name == _settings!.StageXYZName) is not StageXYZComponent stageXYZ)
                return $"Could not find stage component '{_settings!.StageXYZName}' for objective block '{Name}'.";

            _viewModel = new ObjectiveBlockViewModel(this, new BlockExchangeService(stageXYZ.Device, _availableObjectiveSettings, _applicationSettings!, Services), Services);
            return null;
        }

        /// <summary>
        /// Start the additional services in this component.
        /// Returns an error message when an error occurred.
        /// </summary>
        public override string? Start()
        {
            // _viewModel is set by LoadDependencies, so Start and GetUI fail if they are called
            // before it.
            if (_viewModel is null)
                throw new InvalidOperationException("Component dependencies not loaded");

            string? error;
            if ((error = base.Start()) is not null)
                return error;

            _viewModel.Update();
            _viewModel.SelectStartupSettings();
            return null;
        }

        /// <summary>
        /// Returns the component's GUI.
        /// </summary>
        public override ComponentUIBundle GetUI()
        {
            if (_viewModel is null)
                throw new InvalidOperationException("Component dependencies not loaded");

            ComponentUIBundle ui = base.GetUI();

            string objectiveImageFile;
            string? error;
            if ((error = this.Services.SettingsManager.GetObjectiveImage(this.Name, out objectiveImageFile)) is not null)
            {
                // A missing objective image throws instead of returning an error string.
                throw new Exception(error);
            }

            // Create the Objective Block GUI
            // Add Panels (Order is important; they are defined in Enum PanelLocation)
            PanelInfo objectiveBlockPanelInfo = new(new ObjectiveBlockPanel(_viewModel, objectiveImageFile), MicroscopeCommon.UI.ComponentUIBundle.PanelLocation.ObjectiveBlockTab);

            // Panel order follows the PanelLocation enum.
            return ui.AddPanels([objectiveBlockPanelInfo]);
        }

        public override void UpdateUI()
        {
            base.UpdateUI();
            _viewModel?.Update();
        }

        public override void Dispose()
        {
            // We only save user settings when discarding the component or upon user request.
            // No need to save them when only the application ends.
            Services.SettingsManager.SaveUserSettingsList(Name, ImmersionMediumSettingsName, _activeImmersionMediumSettings, true);
            base.Dispose();
        }

        #endregion

        #region Methods used by UI

        /// <summary>
        /// Changes the immersion medium of the objective.
        /// Setting it tells the microscope which immersion it is.
        /// It changes what the other properties return.
        /// 
        /// Returns an error message when the operation fails (for example, when user settings are frozen, ...)
        /// </summary>
        public string? SetCurrentImmersionMedium(string mediumName)
        {
            // Checks the permission on PendingCurrentImmersionMedium. This is separate from
            // _isFrozen, which only decides whether the active medium follows.
            if (this.IsPropertyFrozen(nameof(PendingCurrentImmersionMedium)))
                return "Cannot change immersion medium while user settings are frozen.";

            PendingCurrentImmersionMedium = mediumName;
            return null;
        }

        /// <summary>
        /// Syncs <see cref="_pendingImmersionMediumSettings"/> and <see cref="_pendingCurrentImmersionMedium"/>
        /// </summary>
        private void CheckCurrentImmersionMedium()
        {
            lock (ObjectLock)
            {
                // Compares references. If the list no longer holds this exact object under its
                // name, the selection is dropped.
                if (_pendingImmersionMediumSettings.GetItem(_pendingCurrentImmersionMedium?.Name) != _pendingCurrentImmersionMedium)
                {
                    PendingCurrentImmersionMedium = null;
                }
            }
        }

        /// <summary>
        /// Writes to the pending medium. While frozen, the active clone keeps its old factors until
        /// unfreeze. When not frozen, both point to the same object, so the change applies at once.
        /// </summary>
        public string? SetShading(IImmutableList<Quad2D> shadingCorrectionFactors)
        {
            if (_pendingCurrentImmersionMedium is null)
                return "No immersion medium is currently selected.";

            // Locks the medium's own lock, not ObjectLock, so the factors and the date change
            // together.
            lock (_pendingCurrentImmersionMedium.ObjectLock)
            {
                _pendingCurrentImmersionMedium.ShadingCorrectionFactors = shadingCorrectionFactors;
                _pendingCurrentImmersionMedium.ShadingMeasurementDay = DateOnly.FromDateTime(DateTime.Now);
            }
            return null;
        }

        #endregion

        #region Methods used by MicroscopeSettingsLoader

        public string? SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                string? error;
                // Saves the active list, so pending edits made during a job are left out.
                if ((error = Services.SettingsManager.SaveSettings(directory, Name, ImmersionMediumSettingsName, _activeImmersionMediumSettings, true)) is not null)
                    return error;
            }

            return null;
        }

        /// <summary>
        /// Freezes the current state of user settings.
        /// The settings will be applied when the user parameters will be unfrozen.
        /// (User parameters should be unfrozen when the job is completed.)
        /// </summary>
        public void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _isFrozen = true;
                // The active side gets a copy, so later edits to the pending list cannot reach the
                // running job.
                _activeImmersionMediumSettings = (UserSettingsList<ImmersionMediumUserSettings>)_pendingImmersionMediumSettings.Clone();
                _activeImmersionMediumSettings.SetOwner(this);
                // Looks up the clone by the pending name. The getter used here may first clear a
                // stale selection, and a null name leaves no active medium.
                _activeCurrentImmersionMedium = _activeImmersionMediumSettings.GetItem(PendingCurrentImmersionMedium);
            }
        }

        /// <summary>
        /// Unfreezes user settings and applies the "pending" user settings.
        /// (User parameters should be unfrozen when the job is completed.)
        /// </summary>
        public void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _isFrozen = false;
                _activeImmersionMediumSettings = _pendingImmersionMediumSettings;
                // Both go back to the pending objects, so anything edited or picked during the job
                // now applies.
                _activeCurrentImmersionMedium = _pendingCurrentImmersionMedium;

                // Raised once, after both fields are switched, so listeners never see a
                // half-switched state.
                OnModified();

            }
        }

        #endregion

        public IResponse Execute(ICommand command, CancellationToken ct = default)
        {
            return command.Apply(this, ct);
        }

        public void ResetExecutor()
        {
        }
    }
}
