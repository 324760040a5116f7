/*
 * Connects an acquisition controller device to the host application. Initialize runs the base
 * setup, loads this component's settings and builds the view model. LoadDependencies then finds
 * the sibling components named in those settings and passes them to the device. GetUI builds the
 * panel and, for service users, two toggle menu items, and UpdateUI keeps their check marks in
 * step with the device flags. Initialize must run first, because LoadDependencies reads _settings
 * and GetUI uses the view model it creates. Failures come back as non-null strings, except in
 * GetUI, which throws.
 */
using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Devices;
using AcquisitionController.UI;
using Camera;
using Camera.Services.Devices;
using Camera.UI;
using IlluminationModule;
using IlluminationModule.Services.Devices;
using IlluminationModule.UI;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using ObjectiveBlock;
using Photomanipulation;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Controls;

namespace AcquisitionController;

public class AcquisitionControllerComponent : BaseDeviceComponent<AcquisitionControllerDevice, AcquisitionControllerViewModel>
{
    // Settings
    AcquisitionControllerComponentSettings _settings;

    // UI
    MenuItem _pulsedIlluminationEnabledMenuItem;
    /// <summary>
    /// This field and the pulsed-illumination item stay null unless GetUI ran for a service user,
    /// so UpdateUI null-checks both.
    /// </summary>
    MenuItem _legacyModeEnabledMenuItem;
    /// <summary>
    /// Created in Initialize and null before it runs.
    /// </summary>
    AcquisitionControllerViewModel _viewModel;

    public AcquisitionControllerViewModel ViewModel => _viewModel;
    protected override AcquisitionControllerViewModel DeviceViewModel => _viewModel;

    public override string Initialize(string name, string label, MicroscopeAppServices services)
    {
        // A non-null string from the base is an error message; it is returned unchanged and the
        // rest of setup is skipped.
        var result = base.Initialize(name, label, services);
        if (result != null) return result;

        // Load settings
        result = services.SettingsManager.LoadComponentSettings(name, out _settings);
        // The prefix marks the message as a settings problem for whoever reads the returned error.
        if (result != null) return "Settings are not valid. " + result;

        // Create view model
        _viewModel = new AcquisitionControllerViewModel(Device, Services);

        // null tells the caller that initialization succeeded.
        return null;
    }

    public override string LoadDependencies(IImmutableList<IComponent> components)
    {
        // Load the base dependencis
        var result = base.LoadDependencies(components);
        if (result != null) return result;

        // Get dependency components
        var illuminationModule1 = components.FirstOrDefault(c => c.Name == _settings.IlluminModule1Name) as
            IlluminationModuleComponent;
        // Each lookup takes the first component whose name matches and casts it with as, so an
        // unknown name or a component of another type gives null rather than an error.
        var illuminationModule2 = components.FirstOrDefault(c => c.Name == _settings.IlluminModule2Name) as
            IlluminationModuleComponent;
        var photomanipulation = components.FirstOrDefault(c => c.Name == _settings.PhotomanName) as PhotomanipulationComponent;
        var camera = components.FirstOrDefault(c => c.Name == _settings.CameraName) as CameraComponent;
        // Photomanipulation and the objective block are passed as whole components, while the
        // illumination modules and the camera pass only their Device, which is null through ?.
        // when the lookup failed.
        var objectiveBlock = components.FirstOrDefault(c => c.Name == _settings.ObjectiveBlockName) as ObjectiveBlockComponent;

        // Load dependencies into device
        Device.LoadDependencies(illuminationModule1?.Device, illuminationModule2?.Device, photomanipulation, camera?.Device,
            objectiveBlock);

        // Success is reported even if some dependencies were not found; those arrive at the device
        // as null.
        return null;
    }

    public override ComponentUIBundle GetUI()
    {
        // Get base UI
        var ui = base.GetUI();

        // Get device image
        var result = Services.SettingsManager.GetComponentImage(Name, out var image);
        // A missing device image is fatal here and raised as an exception instead of being
        // returned as a string.
        if (result != null) throw new Exception(result);
        
        // Create panel info
        var panelInfo = new PanelInfo(new AcquisitionControllerPanel(DeviceViewModel, image),PanelLocation.AcquisitionControllerTab); 

        // Create menu items
        if (Services.PermissionManager.IsService)
        {
            // Only service permission gets these items; both sit under a menu path of "_Service"
            // followed by MenuName.
            _pulsedIlluminationEnabledMenuItem = new MenuItem { Header = "Pulsed illumination" };
            _pulsedIlluminationEnabledMenuItem.Click += PulsedIlluminationEnabledMenuItemOnClick;
            _legacyModeEnabledMenuItem = new MenuItem { Header = "Legacy mode" };
            _legacyModeEnabledMenuItem.Click += LegacyModeEnabledMenuItemOnClick;
            var menuItems = ImmutableList.Create
            (
                new MenuItemInfo(_pulsedIlluminationEnabledMenuItem, ImmutableList.Create("_Service", MenuName)),
                new MenuItemInfo(_legacyModeEnabledMenuItem, ImmutableList.Create("_Service", MenuName))
            );

            // The returned bundle replaces ui, so the panel added below goes onto the bundle that
            // carries the menu items.
            ui = ui.AddMenuItems(menuItems);
        }
        
        return ui.AddPanels(ImmutableList.Create(panelInfo));
    }

    public override void UpdateUI()
    {
        // The check marks mirror the device flags on each update rather than tracking clicks.
        base.UpdateUI();

        // Update menu items
        if (_pulsedIlluminationEnabledMenuItem != null)
            _pulsedIlluminationEnabledMenuItem.IsChecked = Device.PulsedIlluminationEnabled;
        if (_legacyModeEnabledMenuItem != null)
            _legacyModeEnabledMenuItem.IsChecked = Device.LegacyModeEnabled;
    }
    
    private void PulsedIlluminationEnabledMenuItemOnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Flips the device flag; the item's check mark changes only at the next UpdateUI.
        Device.PulsedIlluminationEnabled = !Device.PulsedIlluminationEnabled;
    }

    private void LegacyModeEnabledMenuItemOnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Device.LegacyModeEnabled = !Device.LegacyModeEnabled;
    }
}
