using System;
using FilterWheel.Models;
using FilterWheel.Services.Devices;
using FilterWheel.UI;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;

namespace FilterWheel
{
    /// <summary>
    /// Adds the filter wheel panel to the base device UI, on the tab named by the settings'
    /// PanelLocation.
    /// </summary>
    public class FilterWheelComponent : BaseDeviceComponent<FilterWheelDevice, FilterWheelViewModel>
    {
        private FilterWheelComponentSettings _settings = null!;

        public FilterWheelViewModel ViewModel { get; private set; } = null!;
        protected override FilterWheelViewModel DeviceViewModel => ViewModel;

        public override string? Initialize(string name, string label, MicroscopeAppServices services)
        {
            var error = base.Initialize(name, label, services);
            if (error != null) return error;

            // The device keeps its own copy of these settings private; GetUI needs PanelLocation.
            error = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (error != null) return "Settings are not valid. " + error;

            ViewModel = new FilterWheelViewModel(Device, services);

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            var bundle = base.GetUI();

            // A missing panel image is fatal, as for the other device components.
            var error = Services.SettingsManager.GetComponentImage(Name, out var image);
            if (error != null) throw new Exception(error);

            var panel = new PanelInfo(new FilterWheelPanel(ViewModel, image), GetPanelType(_settings.PanelLocation));

            return bundle.AddPanels([panel]);
        }

        private static PanelLocation GetPanelType(FilterWheelPanelLocation location)
        {
            return location switch
            {
                FilterWheelPanelLocation.Illumination => PanelLocation.IlluminationFilterWheelTab,
                FilterWheelPanelLocation.Emission1 => PanelLocation.EmissionFilterWheelTabLeft,
                FilterWheelPanelLocation.Emission2 => PanelLocation.EmissionFilterWheelTabRight,
                _ => throw new Exception($"Unexpected enum value {location}"),
            };
        }
    }
}
