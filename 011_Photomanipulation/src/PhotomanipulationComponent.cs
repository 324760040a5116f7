/*
 * Holds the photomanipulation settings: laser offsets, base offsets, and named lists of regions
 * and positions. It shows them through a view model and a panel, and runs commands by having each
 * command apply itself to this component. Initialize loads the settings and builds the view
 * models, LoadDependencies ties the position list to a stage device, and Start refreshes the view
 * model. Edits go to the pending lists. FreezeUserSettings takes cloned snapshots as the active
 * lists, which lookups and saves read under ObjectLock, and UnfreezeUserSettings points the active
 * lists back at the pending ones.
 */
using Photomanipulation.Models;
using Photomanipulation.Models.Commands;
using Photomanipulation.Models.Settings;
using Photomanipulation.UI;
using Photomanipulation.UI.BaseOffsetsWindow;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using StageXYZ.Services.Devices;
using StageXYZ.UI;
using StageXYZ;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MicroscopeCommon.Models.Commands;
using ICommand = MicroscopeCommon.Models.Commands.ICommand;
using SoftwareCommon.Models.Settings.UserSettings;






namespace Photomanipulation;

public class PhotomanipulationComponent : BaseComponent, ICommandExecutorOwner, ICommandExecutor, IUserSettingsOwner
{
    #region Constants

    /// <summary>
    /// Prefix handed to the region list's constructor; the position list gets its own prefix below.
    /// </summary>
    private const string RegionSettingsNamePrefix = "Region";
    private const string PositionCoordinatesSettingsNamePrefix = "Position";
    /// <summary>
    /// File names used both to load the lists in Initialize and to write them in SaveUserSettings,
    /// so changing one changes where both happen.
    /// </summary>
    private const string RegionSettingsName = "RegionSettings";
    private const string PositionCoordinatesSettingsName = "PositionCoordinatesSettings";
    private const string SaveOffsetsMenuHeader = "Save offsets";

    private const string BaseOffsetsMenuHeader = "Base offsets";
    private const string BaseOffsetsAlignmentModeMenuHeader = "Alignment mode";
    private const string ShowBaseOffsetsMenuHeader = "Show base offsets";
    private const string SaveBaseOffsetsMenuHeader = "Save as default";
    /// <summary>
    /// Public so other code can check the same permission; while it is granted, the four offset
    /// getters return 0 and the alignment menu item shows checked.
    /// </summary>
    public const string BaseOffsetsAlignmentModePermission = "BaseOffsetsAlignment";

    #endregion

    #region Fields

    private PhotomanipulationComponentSettings _settings;
    /// <summary>
    /// Same instance as the pending list until FreezeUserSettings replaces it with a clone;
    /// UnfreezeUserSettings makes it the same instance again.
    /// </summary>
    private UserSettingsList<RegionUserSettings> _activeRegionSettings;
    private readonly UserSettingsList<RegionUserSettings> _pendingRegionSettings;
    private UserSettingsList<PhotomanPositionUserSettings> _activePositionCoordinatesSettings;
    private readonly SynchronizedUserSettingsList<PhotomanPositionUserSettings> _pendingPositionCoordinatesSettings;

    private PhotomanipulationViewModel _viewModel;

    private MenuItem _baseOffsetsAlignmentModeMenuItem;
    private BaseOffsetsWindow _baseOffsetsWindow;
    private BaseOffsetsViewModel _baseOffsetsViewModel;

    /// <summary>
    /// Starts at -1 so the first UpdateUI call syncs the alignment menu item, as long as the
    /// permission manager's version is not also -1.
    /// </summary>
    private int _lastKnownPermissionManagerVersion = -1;

    #endregion

    #region Constructors

    public PhotomanipulationComponent()
    {
        _pendingRegionSettings = new UserSettingsList<RegionUserSettings>(RegionSettingsNamePrefix);
        _pendingRegionSettings.SetOwner(this);
        // Active and pending start as one object, so HasPendingChanges is false until a freeze
        // separates them.
        _activeRegionSettings = _pendingRegionSettings;

        _pendingPositionCoordinatesSettings = new SynchronizedUserSettingsList<PhotomanPositionUserSettings>(PositionCoordinatesSettingsNamePrefix);
        PositionCoordinatesSettings.SetOwner(this);
        _activePositionCoordinatesSettings = _pendingPositionCoordinatesSettings;
    }

    #endregion

    #region Properties

    public ICommandExecutor CommandExecutor => this;

    /// <summary>
    /// Builds a new immutable list on every read; it names the command types this executor accepts.
    /// </summary>
    public IImmutableList<Type> CommandsType => new[]
    {
        typeof(GetPositionCommand),
        typeof(GetPositionNamesCommand),
        typeof(GetRegionCommand),
        typeof(GetRegionNamesCommand),
        typeof(OffsetsBaseGetCommand),
        typeof(OffsetsBaseSetCommand),
        typeof(SetPositionCommand),
        typeof(SetRegionCommand)
    }.ToImmutableList();

    public UserSettingsList<RegionUserSettings> RegionSettings => _pendingRegionSettings;

    public SynchronizedUserSettingsList<PhotomanPositionUserSettings> PositionCoordinatesSettings => _pendingPositionCoordinatesSettings;

    public BaseOffsets BaseOffsetsInternal
    {
        get => GetProperty(ref _baseOffsetsInternal);
        set => SetProperty(ref _baseOffsetsInternal, value);
    }
    private BaseOffsets _baseOffsetsInternal;

    /// <summary>
    /// The getter hides the stored value while alignment mode is on, but the setter always stores
    /// it. For example, with 1.5 stored and the permission granted, reads return 0, and SaveOffsets
    /// would persist 0.
    /// </summary>
    public double InternalOffsetX
    {
        get => !Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? GetProperty(ref _internalOffsetX) : 0;
        set => SetProperty(ref _internalOffsetX, value);
    }
    private double _internalOffsetX;

    public double InternalOffsetY
    {
        get => !Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? GetProperty(ref _internalOffsetY) : 0;
        set => SetProperty(ref _internalOffsetY, value);
    }
    private double _internalOffsetY;

    public double ExternalOffsetX
    {
        get => !Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? GetProperty(ref _externalOffsetX) : 0;
        set => SetProperty(ref _externalOffsetX, value);
    }
    private double _externalOffsetX;

    public double ExternalOffsetY
    {
        get => !Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission) ? GetProperty(ref _externalOffsetY) : 0;
        set => SetProperty(ref _externalOffsetY, value);
    }
    private double _externalOffsetY;

    /// <summary>
    /// While unfrozen, both pairs are the same objects and the result is false. After a freeze it
    /// turns true once either pending list's ModifiedVersion differs from its snapshot's.
    /// </summary>
    public bool HasPendingChanges
    {
        get
        {
            lock (ObjectLock)
            {
                if (_pendingRegionSettings.ModifiedVersion != _activeRegionSettings.ModifiedVersion)
                    return true;
                if (_pendingPositionCoordinatesSettings.ModifiedVersion != _activePositionCoordinatesSettings.ModifiedVersion)
                    return true;

                return false;
            }
        }
    }

    public bool HasExternalLaser => _settings.ExternalLaser;

    #endregion

    #region Methods

    /// <summary>
    /// Steps run in order and stop at the first error string, with the settings-related errors
    /// given a prefix. The view models are created only after all loading succeeds, and Start,
    /// GetUI and UpdateUI use them without null checks.
    /// </summary>
    public override string? Initialize(string name, string label, MicroscopeAppServices services)
    {
        string? err = base.Initialize(name, label, services);
        if (err != null)
            return err;

        err = services.SettingsManager.LoadComponentSettings(name, out _settings);
        if (err != null)
            return $"Settings are not valid. {err}";

        BaseOffsetsInternal = _settings.BaseOffsetsInternal;
        
        InternalOffsetX = _settings.InternalOffsetX;
        InternalOffsetY = _settings.InternalOffsetY;
        ExternalOffsetX = _settings.ExternalOffsetX;
        ExternalOffsetY = _settings.ExternalOffsetY;

        err = services.SettingsManager.LoadUserSettingsList(name, RegionSettingsName, _pendingRegionSettings);
        if (err != null)
            return $"Region settings are not valid. {err}";

        err = services.SettingsManager.LoadUserSettingsList(name, PositionCoordinatesSettingsName, _pendingPositionCoordinatesSettings, true);
        if (err != null)
            return $"Position coordinates settings are not valid. {err}";

        _viewModel = new PhotomanipulationViewModel(this, services);
        _baseOffsetsViewModel = new BaseOffsetsViewModel(this);

        return null;
    }
    public override string? LoadDependencies(IImmutableList<IComponent> components)
    {
        string? err = base.LoadDependencies(components);
        if (err != null)
            return err;

        // Matches the stage by name from the component settings. If no such stage exists or it has
        // no device, the position list keeps no source list and no error is returned.
        if (components.FirstOrDefault(c => c.Name == _settings.StageXYZName) is StageXYZComponent stageXYZComponent)
        {
            if (stageXYZComponent.Device != null)
            {
                PositionCoordinatesSettings.SourceList = stageXYZComponent.Device.PositionSettings;
            }
        }

        return null;
    }
    public override string? Start()
    {
        string? err = base.Start();
        if (err != null)
            return err;

        // Refreshes the view model before choosing startup settings, so the selection works on
        // current lists.
        _viewModel.Update();
        _viewModel.SelectStartupSettings();

        return null;
    }
    public override ComponentUIBundle GetUI()
    {
        var bundle = base.GetUI();

        var err = Services.SettingsManager.GetComponentImage(Name, out var image);
        // A missing component image is thrown rather than returned, unlike the string errors of
        // the other lifecycle methods.
        if (err != null)
            throw new Exception(err);
        
        var panel = new PanelInfo(new PhotomanipulationPanel(_viewModel, image), PanelLocation.PhotomanipulationTab);

        var itemsBuilder = ImmutableArray.CreateBuilder<MenuItemInfo>();

        var componentName = $"{Label} ({Name})";

        var saveOffsetsMenuItem = new MenuItem
        {
            Header = SaveOffsetsMenuHeader,
            Command = _viewModel.SaveOffsetsCommand
        };
        itemsBuilder.Add(new MenuItemInfo(saveOffsetsMenuItem, ["_Components", componentName]));

        // The alignment-mode, show and save base-offset items exist only for service users;
        // otherwise _baseOffsetsAlignmentModeMenuItem stays null, and UpdateUI skips its sync.
        if (Services.PermissionManager.IsService)
        {
            _baseOffsetsAlignmentModeMenuItem = new MenuItem
            {
                Header = BaseOffsetsAlignmentModeMenuHeader
            };
            _baseOffsetsAlignmentModeMenuItem.Click += BaseOffsetsAlignmentModeMenuItemOnClick;
            itemsBuilder.Add(new MenuItemInfo(_baseOffsetsAlignmentModeMenuItem, ["_Service", componentName, BaseOffsetsMenuHeader]));

            var showBaseOffsetsMenuItem = new MenuItem
            {
                Header = ShowBaseOffsetsMenuHeader,
                IsCheckable = true
            };
            itemsBuilder.Add(new MenuItemInfo(showBaseOffsetsMenuItem, ["_Service", componentName, BaseOffsetsMenuHeader]));

            showBaseOffsetsMenuItem.Checked += (_, _) =>
            {
                // Each check builds a new window around the one shared base-offsets view model.
                _baseOffsetsWindow = new BaseOffsetsWindow(_baseOffsetsViewModel);
                _baseOffsetsWindow.Owner = Application.Current.MainWindow;
                _baseOffsetsWindow.Closed += (_, _) =>
                {
                    // Closing the window by hand unchecks the item, so checking it again opens a
                    // fresh window.
                    showBaseOffsetsMenuItem.IsChecked = false;
                };
                _baseOffsetsWindow.Show();
            };

            showBaseOffsetsMenuItem.Unchecked += (_, _) =>
            {
                _baseOffsetsWindow?.Close();
            };

            var saveBaseOffsetsMenuItem = new MenuItem
            {
                Header = SaveBaseOffsetsMenuHeader,
                Command = _viewModel.SaveBaseOffsetsCommand
            };
            itemsBuilder.Add(new MenuItemInfo(saveBaseOffsetsMenuItem, ["_Service", componentName, BaseOffsetsMenuHeader]));
        }

        return bundle
            .AddPanels(ImmutableList.Create(panel))
            .AddMenuItems(itemsBuilder.ToImmutable());
    }
    public override void UpdateUI()
    {
        base.UpdateUI();

        _viewModel.Update();
        _baseOffsetsViewModel.Update();

        // Work runs only when the permission manager's version has moved, so repeated UI updates
        // do not reset the check state each time.
        if (Services.PermissionManager.ModifiedVersion != _lastKnownPermissionManagerVersion)
        {
            _lastKnownPermissionManagerVersion = Services.PermissionManager.ModifiedVersion;

            if (_baseOffsetsAlignmentModeMenuItem != null)
            {
                bool alignmentModeEnabled = Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission);
                _baseOffsetsAlignmentModeMenuItem.IsChecked = alignmentModeEnabled;

                // Switches the view model into base-offset editing exactly when the permission is
                // held.
                _viewModel.IsUpdatingBaseOffsets = alignmentModeEnabled;
            }
        }
    }

    /// <summary>
    /// Writes the active lists, so a frozen snapshot is saved rather than later edits. Regions go
    /// first, and an error there returns before positions are written.
    /// </summary>
    public string? SaveUserSettings(string directory)
    {
        lock (ObjectLock)
        {
            var err = Services.SettingsManager.SaveSettings(directory, Name, RegionSettingsName, _activeRegionSettings);
            if (err != null)
                return err;

            err = Services.SettingsManager.SaveSettings(directory, Name, PositionCoordinatesSettingsName, _activePositionCoordinatesSettings);
            if (err != null)
                return err;
        }

        return null;
    }
    public void FreezeUserSettings()
    {
        lock (ObjectLock)
        {
            // Clones detach the snapshot from further edits; the casts assume Clone returns the
            // same list type, including for the synchronized position list.
            _activeRegionSettings = (UserSettingsList<RegionUserSettings>)_pendingRegionSettings.Clone();
            // The cloned lists get this component as owner again, as the constructor does for the
            // pending lists.
            _activeRegionSettings.SetOwner(this);

            _activePositionCoordinatesSettings = (UserSettingsList<PhotomanPositionUserSettings>)_pendingPositionCoordinatesSettings.Clone();
            _activePositionCoordinatesSettings.SetOwner(this);
        }
    }
    public void UnfreezeUserSettings()
    {
        lock (ObjectLock)
        {
            _activeRegionSettings = _pendingRegionSettings;
            _activePositionCoordinatesSettings = _pendingPositionCoordinatesSettings;
        }
    }

    /// <summary>
    /// Reads the active list, so during a freeze it returns snapshot values, not pending edits.
    /// </summary>
    public PhotomanPositionUserSettings GetActivePositionSettings(string positionName)
    {
        lock (ObjectLock)
        {
            return _activePositionCoordinatesSettings.GetItem(positionName);
        }
    }
    public RegionUserSettings GetActiveRegionSettings(string regionName)
    {
        lock (ObjectLock)
        {
            return _activeRegionSettings.GetItem(regionName);
        }
    }

    public string? SaveOffsets()
    {
        lock (ObjectLock)
        {
            // The with-expression copies the settings record, replacing only the four offsets. The
            // values come from the getters, so in alignment mode zeros are written, and the whole
            // record is saved.
            _settings = _settings with 
            { 
                InternalOffsetX = InternalOffsetX, 
                InternalOffsetY = InternalOffsetY, 
                ExternalOffsetX = ExternalOffsetX, 
                ExternalOffsetY = ExternalOffsetY 
            };

            return Services.SettingsManager.SaveComponentSettings(Name, _settings);
        }
    }
    public string? SaveBaseOffsets()
    {
        lock (ObjectLock)
        {
            // Updates only the base offsets in a copy of the record and saves the whole record.
            _settings = _settings with
            {
                BaseOffsetsInternal = BaseOffsetsInternal
            };

            return Services.SettingsManager.SaveComponentSettings(Name, _settings);
        }
    }

    /// <summary>
    /// Only updates the in-memory value, which raises property change through SetProperty. It
    /// always returns null, and nothing is persisted until SaveBaseOffsets.
    /// </summary>
    public string? SetBaseOffsets(BaseOffsets baseOffsets)
    {
        BaseOffsetsInternal = baseOffsets;
        return null;
    }

    public IResponse Execute(ICommand command, CancellationToken ct = new())
    {
        // Each command carries its own logic and receives this component as target; the
        // cancellation token is passed through unchanged.
        return command.Apply(this, ct);
    }
    /// <summary>
    /// Nothing is kept between commands, so there is nothing to reset.
    /// </summary>
    public void ResetExecutor()
    {
    }

    /// <summary>
    /// Flips the permission only; the menu check mark and view model follow on the next UpdateUI,
    /// when the permission version has changed.
    /// </summary>
    private void BaseOffsetsAlignmentModeMenuItemOnClick(object sender, RoutedEventArgs e)
    {
        bool alignmentModeEnabled = Services.PermissionManager.HasPermission(BaseOffsetsAlignmentModePermission);
        Services.PermissionManager.SetPermission(BaseOffsetsAlignmentModePermission, !alignmentModeEnabled);
    }

    #endregion
}
