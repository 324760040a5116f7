/*
 * Connects an illumination module device to the microscope application. Initialize loads this
 * component's settings. LoadDependencies then finds the objective block, which is required, and
 * the XYZ stage, which is optional, by the names in those settings, and builds the view models.
 * GetUI builds the panel and the menu entries from those view models, adding service entries only
 * when the permission manager is in service mode. UpdateUI runs repeatedly, refreshing the base
 * offsets view and copying two named permissions into menu check marks whenever the permission
 * manager's version changes. The calls must come in that order, since each one uses state set by
 * the one before.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IlluminationModule.Models.Settings;
using IlluminationModule.UI;
using IlluminationModule.UI.BaseOffsetsWindow;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using ObjectiveBlock;
using SoftwareCommon.UI.Commands;
using StageXYZ;

namespace IlluminationModule
{
    public class IlluminationModuleComponent : BaseDeviceComponent<Services.Devices.IlluminationModuleDevice, IlluminationModuleViewModel>
    {
        /// <summary>
        /// Starts at -1 so the first UpdateUI applies the permission state, provided the manager's
        /// version differs from -1.
        /// </summary>
        private int _lastKnownPermissionManagerVersion = -1;

        private const string BaseOffsetsMenuHeader = "Base offsets";
        private const string BaseOffsetsAlignmentModeMenuHeader = "Alignment mode";
        private const string ShowBaseOffsetsMenuHeader = "Show base offsets";
        private const string SaveBaseOffsetsMenuHeader = "Save as default";
        private const string ObjectiveAlignmentMenuHeader = "Objective alignment";
        private const string UpdateObjectiveOffsetsMenuHeader = "Update objective alignment";
        private const string SaveFactoryOffsetsMenuHeader = "Save as factory settings";
        private const string RestoreFactoryOffsetsMenuHeader = "Restore from factory settings";
        private const string LightSheetBypassMinMaxValidationMenuHeader = "Bypass min/max validation";

        private IlluminationModuleComponentSettings _settings;

        private IlluminationModuleViewModel _viewModel;

        private MenuItem _illuminationBypassMinMaxValidationMenuItem;
        private MenuItem _baseOffsetsAlignmentModeMenuItem;

        private BaseOffsetsWindow _baseOffsetsWindow;
        private BaseOffsetsViewModel _baseOffsetsViewModel;

        /// <summary>
        /// Stays null until LoadDependencies runs, so GetUI must not be called before it.
        /// </summary>
        protected override IlluminationModuleViewModel DeviceViewModel
        {
            get { return _viewModel; }
        }

        public override string Initialize(string name, string label, MicroscopeCommon.Services.MicroscopeAppServices services)
        {
            var error = base.Initialize(name, label, services);
            if (error != null) return error;

            // Settings are keyed by the component name, and later steps read them. A non-null
            // error aborts initialization with a prefixed message.
            error = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (error != null) return "Settings are not valid. " + error;

            return null;
        }

        public override string LoadDependencies(IImmutableList<IComponent> components)
        {
            var result = base.LoadDependencies(components);
            if (result != null) return result;

            // A missing stage is not an error: `as` gives null, which also happens when the name
            // belongs to a component of another type, and null is passed on to the device.
            var stageXYZ = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;

            var objectiveBlock = components.FirstOrDefault(c => c.Name == _settings.ObjectiveBlockName) as ObjectiveBlockComponent;

            // The objective block is required, because both the device and the view model depend
            // on it.
            if (objectiveBlock == null) return $"Could not find objective block component '{_settings.ObjectiveBlockName}' for illumination module '{Name}'.";

            Device.LoadDependencies(stageXYZ?.Device, objectiveBlock);

            _viewModel = new IlluminationModuleViewModel(Device, objectiveBlock, Services);

            _baseOffsetsViewModel = new BaseOffsetsViewModel(this);

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            var bundle = base.GetUI();

            // GetUI has no error return, so a failed image lookup is raised as an exception.
            var error = Services.SettingsManager.GetComponentImage(Name, out var image);
            if (error != null) throw new Exception(error);

            var panel = new PanelInfo
            (
                new IlluminationModulePanel(DeviceViewModel, image),
                GetPanelType(_settings.PanelLocation)
            );

            // Entries go under two top-level paths: "_Components" for everyone and "_Service" for
            // service mode only.
            var menuItems = ImmutableArray.CreateBuilder<MenuItemInfo>();

            menuItems.Add(new MenuItemInfo
            (
                new MenuItem
                {
                    Header = UpdateObjectiveOffsetsMenuHeader,
                    Command = DeviceViewModel.UpdateObjectiveOffsetsCommand,
                },
                ImmutableList.Create("_Components", MenuName)
            ));

            // Service mode is read only when the UI is built, so a later change does not add or
            // remove these entries. Outside service mode both menu fields stay null, and UpdateUI
            // checks for that.
            if (Services.PermissionManager.IsService)
            {
                // This item is not checkable by the user. Its Click toggles the permission, and
                // UpdateUI sets the check mark from the permission.
                _baseOffsetsAlignmentModeMenuItem = new MenuItem
                {
                    Header = BaseOffsetsAlignmentModeMenuHeader,
                };
                _baseOffsetsAlignmentModeMenuItem.Click += BaseOffsetsAlignmentModeMenuItemOnClick;

                menuItems.Add(new MenuItemInfo
                (
                    _baseOffsetsAlignmentModeMenuItem,
                    ImmutableList.Create("_Service", MenuName, BaseOffsetsMenuHeader)
                ));

                var showBaseOffsetsMenuItem = new MenuItem
                {
                    Header = ShowBaseOffsetsMenuHeader,
                    IsCheckable = true,
                };

                menuItems.Add(new MenuItemInfo
                (
                    showBaseOffsetsMenuItem,
                    ImmutableList.Create("_Service", MenuName, BaseOffsetsMenuHeader)
                ));

                // Each check opens a new window that shares the single base offsets view model, so
                // its state persists between openings.
                showBaseOffsetsMenuItem.Checked += (_, _) =>
                {
                    _baseOffsetsWindow = new BaseOffsetsWindow(_baseOffsetsViewModel);
                    // Making the main window the owner keeps this window above it and closes it
                    // together with the main window.
                    _baseOffsetsWindow.Owner = Application.Current.MainWindow;
                    _baseOffsetsWindow.Closed += (_, _) =>
                    {
                        // Keeps the check mark in step when the user closes the window directly
                        // rather than through the menu.
                        showBaseOffsetsMenuItem.IsChecked = false;
                    };
                    _baseOffsetsWindow.Show();
                };

                showBaseOffsetsMenuItem.Unchecked += (_, _) =>
                {
                    _baseOffsetsWindow?.Close();
                };

                menuItems.Add(new MenuItemInfo
                (
                    new MenuItem
                    {
                        Header = SaveBaseOffsetsMenuHeader,
                        Command = DeviceViewModel.SaveBaseOffsetsCommand,
                    },
                    ImmutableList.Create("_Service", MenuName, BaseOffsetsMenuHeader)
                ));

                menuItems.Add(new MenuItemInfo
                (
                    new MenuItem
                    {
                        Header = SaveFactoryOffsetsMenuHeader,
                        Command = DeviceViewModel.SaveFactoryOffsetsCommand,
                    },
                    ImmutableList.Create("_Service", MenuName, ObjectiveAlignmentMenuHeader)
                ));
                menuItems.Add(new MenuItemInfo
                (
                    new MenuItem
                    {
                        Header = RestoreFactoryOffsetsMenuHeader,
                        Command = DeviceViewModel.RestoreFactoryOffsetsCommand,
                    },
                    ImmutableList.Create("_Service", MenuName, ObjectiveAlignmentMenuHeader)
                ));

                _illuminationBypassMinMaxValidationMenuItem = new MenuItem
                {
                    Header = LightSheetBypassMinMaxValidationMenuHeader
                };
                _illuminationBypassMinMaxValidationMenuItem.Click += IlluminationBypassMinMaxValidationMenuItemOnClick;

                menuItems.Add(new MenuItemInfo
                (
                    _illuminationBypassMinMaxValidationMenuItem,
                    ImmutableList.Create("_Service", MenuName)
                ));
            }

            // The single panel and all collected menu items are appended to the bundle from the
            // base class.
            return bundle.AddPanels(ImmutableList.Create(panel)).AddMenuItems(menuItems.ToImmutable());
        }

        public override void UpdateUI()
        {
            base.UpdateUI();

            // Null-conditional because the view model only exists once LoadDependencies has run.
            _baseOffsetsViewModel?.Update();

            // Reacts only when the manager's version number has changed. For example, a toggle
            // that moves the version from 3 to 4 updates both check marks once, and later calls
            // skip this block until the version changes again.
            if (Services.PermissionManager.ModifiedVersion != _lastKnownPermissionManagerVersion)
            {
                _lastKnownPermissionManagerVersion = Services.PermissionManager.ModifiedVersion;

                if (_illuminationBypassMinMaxValidationMenuItem != null)
                {
                    var perm = Services.PermissionManager.HasPermission("IlluminationSettings_ByPassMinMaxValidation");
                    _illuminationBypassMinMaxValidationMenuItem.IsChecked = perm;
                }

                if (_baseOffsetsAlignmentModeMenuItem != null)
                {
                    var perm = Services.PermissionManager.HasPermission("BaseOffsetsAlignment");
                    _baseOffsetsAlignmentModeMenuItem.IsChecked = perm;
                    // The alignment-mode permission also switches the view model into base offset
                    // updating, so the two can't drift apart.
                    _viewModel.IsUpdatingBaseOffsets = perm;
                }
            }
        }

        /// <summary>
        /// Illumination1 maps to the left tab and Illumination2 to the right. Any other value
        /// throws, which makes GetUI fail.
        /// </summary>
        private static PanelLocation GetPanelType(IlluminationModulePanelLocation location)
        {
            return location switch
            {
                IlluminationModulePanelLocation.Illumination1 => PanelLocation.IlluminationModuleTabLeft,
                IlluminationModulePanelLocation.Illumination2 => PanelLocation.IlluminationModuleTabRight,
                _ => throw new Exception($"Unexpected enum value {location}"),
            };
        }
        
        /// <summary>
        /// Flips the stored permission rather than the check mark. The mark follows on the next
        /// UpdateUI after the version changes.
        /// </summary>
        private void IlluminationBypassMinMaxValidationMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            var perm = Services.PermissionManager.HasPermission("IlluminationSettings_ByPassMinMaxValidation");
            Services.PermissionManager.SetPermission("IlluminationSettings_ByPassMinMaxValidation", !perm);
        }

        /// <summary>
        /// Same toggle pattern, and UpdateUI also pushes the new value into IsUpdatingBaseOffsets.
        /// </summary>
        private void BaseOffsetsAlignmentModeMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            var perm = Services.PermissionManager.HasPermission("BaseOffsetsAlignment");
            Services.PermissionManager.SetPermission("BaseOffsetsAlignment", !perm);
        }
    }
}
