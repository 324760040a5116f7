/*
 * Plugs an XYZ stage device into the microscope application. After the base component initializes,
 * it builds the stage view model and a hand-controller view model from the same device. GetUI then
 * adds a stage panel and menu items on top of the base UI. The speed and tile-overlap items are
 * checkable and bound one-way to view-model properties, so their check marks follow the view model
 * while clicks go through its commands. A View menu toggle opens and closes a floating
 * hand-controller window, and UpdateUI refreshes that window's view model. Initialize has to
 * succeed before GetUI or UpdateUI, since both use state it creates.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using StageXYZ.Services.Devices;
using StageXYZ.UI;
using StageXYZ.UI.VirtualHandControllerWindow;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services;
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Resources.Converters;
using SoftwareCommon.UI.Core;

namespace StageXYZ
{
    public class StageXYZComponent : BaseDeviceComponent<StageXYZDevice, StageXYZViewModel>
    {
        /// <summary>
        /// Item labels repeat for each axis, and only the parent header (Speed X, Y or Z) tells the
        /// submenus apart, since GetSpeedMenuItem nests each item under it.
        /// </summary>
        private const string SpeedXMenuHeader = "Speed X";
        private const string SetSpeedXMaximumMenuHeader = "Maximum";
        private const string SetSpeedX10000MenuHeader = "Fast (10mm/s)";
        private const string SetSpeedX1000MenuHeader = "Slow (1mm/s)";

        private const string SpeedYMenuHeader = "Speed Y";
        private const string SetSpeedYMaximumMenuHeader = "Maximum";
        private const string SetSpeedY10000MenuHeader = "Fast (10mm/s)";
        private const string SetSpeedY1000MenuHeader = "Slow (1mm/s)";

        private const string SpeedZMenuHeader = "Speed Z";
        private const string SetSpeedZMaximumMenuHeader = "Maximum";
        private const string SetSpeedZ10000MenuHeader = "Fast (10mm/s)";
        private const string SetSpeedZ1000MenuHeader = "Slow (1mm/s)";

        /// <summary>
        /// Parent submenu for the items that GetMinTileOverlapMenuItem builds from
        /// MinTileOverlapOptions.
        /// </summary>
        private const string MinTileOverlapMenuHeader = "Min. tile overlap";
        
        /// <summary>
        /// Each value becomes one checkable percentage item, added in this order under the Min.
        /// tile overlap submenu.
        /// </summary>
        private static readonly IImmutableList<double> MinTileOverlapOptions = ImmutableList.Create(7.0, 10.0, 15.0);
        
        /// <summary>
        /// A new window replaces this one each time the View menu item is checked, and a closed
        /// window stays referenced here.
        /// </summary>
        private VirtualHandControllerWindow? _virtualHandControllerWindow;
        // Set once a window has been opened, so Dispose reaches the window type only with a UI.
        private bool _hasOpenedVirtualHandControllerWindow;
        /// <summary>
        /// Created in Initialize from the same device as ViewModel and shared by every
        /// hand-controller window opened later.
        /// </summary>
        private VirtualHandControllerViewModel? _virtualHandControllerViewModel;

        /// <summary>
        /// Stays null until Initialize succeeds, so GetUI and the menu bindings depend on
        /// Initialize having run first.
        /// </summary>
        public StageXYZViewModel ViewModel { get; private set; } = null!;
        protected override StageXYZViewModel DeviceViewModel => ViewModel;

        public override string? Initialize(string name, string label, MicroscopeAppServices services)
        {
            // The base returns an error text or null; on error neither view model is built and the
            // message is passed up unchanged.
            var error = base.Initialize(name, label, services);
            if (error is not null)
                return error;

            ViewModel = new StageXYZViewModel(Device, services);
            _virtualHandControllerViewModel = new VirtualHandControllerViewModel(Device);

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            var baseUI = base.GetUI();
            
            // Checking the item opens a window and unchecking it closes the window; the window's
            // Closed handler clears the check, so closing the window directly keeps the menu in
            // step.
            MenuItem showVirtualHandControllerMenuItem = new() { Header = "Virtual hand controller", IsCheckable = true };
            // Placed under the _View menu, unlike the speed and overlap items, which go under
            // _Components.
            MenuItemInfo showVirtualHandControllerMenuItemInfo = new(showVirtualHandControllerMenuItem, ["_View"]);
            showVirtualHandControllerMenuItem.Checked += (_, _) =>
            {
                _virtualHandControllerWindow = new VirtualHandControllerWindow(_virtualHandControllerViewModel!);
                _hasOpenedVirtualHandControllerWindow = true;
                // Owned by the main window, so it stays above that window and closes with it.
                _virtualHandControllerWindow.Owner = System.Windows.Application.Current.MainWindow;
                _virtualHandControllerWindow.Closed += (_, _) =>
                {
                    showVirtualHandControllerMenuItem.IsChecked = false;
                };
                _virtualHandControllerWindow.Show();
            };

            showVirtualHandControllerMenuItem.Unchecked += (_, _) =>
            {
                _virtualHandControllerWindow?.Close();
            };

            // A settings lookup error becomes an exception here because GetUI has no error return.
            // On success the image path goes to the panel, which reads it as an absolute URI.
            var error = Services.SettingsManager.GetComponentImage(Name, out var image);
            if (error is not null)
                throw new Exception(error);
            
            PanelInfo panelInfo = new(new StageXYZPanel(ViewModel, image!), PanelLocation.StageXYZTab);
            // Nine speed items, three per axis, are built here. Each passes its speed as the
            // command parameter, with 0 for the Maximum item, and binds its check mark to the
            // matching current-speed property.
            MenuItemInfo speedXMaximumMenuItemInfo = GetSpeedMenuItem(
                SetSpeedXMaximumMenuHeader, SpeedXMenuHeader, ViewModel.SetSpeedXCommand, nameof(ViewModel.CurrentSpeedX), 0);
            MenuItemInfo speedXFastMenuItemInfo = GetSpeedMenuItem(
                SetSpeedX10000MenuHeader, SpeedXMenuHeader, ViewModel.SetSpeedXCommand, nameof(ViewModel.CurrentSpeedX), 10000);
            MenuItemInfo speedXSlowMenuItemInfo = GetSpeedMenuItem(
                SetSpeedX1000MenuHeader, SpeedXMenuHeader, ViewModel.SetSpeedXCommand, nameof(ViewModel.CurrentSpeedX), 1000);
            MenuItemInfo speedYMaximumMenuItemInfo = GetSpeedMenuItem(
                SetSpeedYMaximumMenuHeader, SpeedYMenuHeader, ViewModel.SetSpeedYCommand, nameof(ViewModel.CurrentSpeedY), 0);
            MenuItemInfo speedYFastMenuItemInfo = GetSpeedMenuItem(
                SetSpeedY10000MenuHeader, SpeedYMenuHeader, ViewModel.SetSpeedYCommand, nameof(ViewModel.CurrentSpeedY), 10000);
            MenuItemInfo speedYSlowMenuItemInfo = GetSpeedMenuItem(
                SetSpeedY1000MenuHeader, SpeedYMenuHeader, ViewModel.SetSpeedYCommand, nameof(ViewModel.CurrentSpeedY), 1000);
            MenuItemInfo speedZMaximumMenuItemInfo = GetSpeedMenuItem(
                SetSpeedZMaximumMenuHeader, SpeedZMenuHeader, ViewModel.SetSpeedZCommand, nameof(ViewModel.CurrentSpeedZ), 0);
            MenuItemInfo speedZFastMenuItemInfo = GetSpeedMenuItem(
                SetSpeedZ10000MenuHeader, SpeedZMenuHeader, ViewModel.SetSpeedZCommand, nameof(ViewModel.CurrentSpeedZ), 10000);
            MenuItemInfo speedZSlowMenuItemInfo = GetSpeedMenuItem(
                SetSpeedZ1000MenuHeader, SpeedZMenuHeader, ViewModel.SetSpeedZCommand, nameof(ViewModel.CurrentSpeedZ), 1000);
            
            ImmutableArray<MenuItemInfo> menuItems = ImmutableArray.Create(
                showVirtualHandControllerMenuItemInfo,
                speedXMaximumMenuItemInfo, speedXFastMenuItemInfo, speedXSlowMenuItemInfo,
                speedYMaximumMenuItemInfo, speedYFastMenuItemInfo, speedYSlowMenuItemInfo,
                speedZMaximumMenuItemInfo, speedZFastMenuItemInfo, speedZSlowMenuItemInfo);

            // ImmutableArray.Add returns a new array, so the result must be reassigned; the
            // overlap items follow the speed items in option order.
            foreach (var minTileOverlap in MinTileOverlapOptions)
            {
                var menuItemInfo = GetMinTileOverlapMenuItem(minTileOverlap);
                menuItems = menuItems.Add(menuItemInfo);
            }
            
            return baseUI.AddPanels([panelInfo]).AddMenuItems(menuItems);
        }
        
        /// <summary>
        /// Builds one checkable speed item: a click runs command with speedValue, and the check
        /// mark comes from the view-model property named by currentSpeedSource, passed through
        /// IsEqualConverter with speedValue as parameter. Example: the Fast X item sends 10000 to
        /// SetSpeedXCommand and binds CurrentSpeedX with 10000 as the converter parameter.
        /// </summary>
        private MenuItemInfo GetSpeedMenuItem(string header, string parentHeader, ViewModelCommand command, string currentSpeedSource, double speedValue)
        {
            var menuItem = new MenuItem()
            {
                Header = header,
                Command = command,
                CommandParameter = speedValue,
                IsCheckable = true
            };

            // One-way, so the check mark only reflects the view model, and any speed change goes
            // through the command.
            menuItem.SetBinding(MenuItem.IsCheckedProperty, new Binding(currentSpeedSource){
                Source = ViewModel,
                Mode = BindingMode.OneWay,
                Converter = new IsEqualConverter(),
                ConverterParameter = speedValue
            });

            // Nested as _Components, then the component's menu name, then the axis submenu.
            return new MenuItemInfo(menuItem, ["_Components", MenuName, parentHeader]);
        }

        /// <summary>
        /// Builds the item for one overlap percentage, which sends the value to
        /// SetMinTileOverlapCommand, with its check mark bound one-way to MinTileOverlap the same
        /// way the speed items are bound.
        /// </summary>
        private MenuItemInfo GetMinTileOverlapMenuItem(double minTileOverlap)
        {
            // Format 0.# drops a zero fraction and keeps at most one decimal digit, so 7.0 gives
            // "7%" and 7.5 gives "7.5%".
            var header = $"{minTileOverlap:0.#}%";

            var menuItem = new MenuItem
            {
                Header = header,
                Command = ViewModel.SetMinTileOverlapCommand,
                CommandParameter = minTileOverlap,
                IsCheckable = true
            };

            menuItem.SetBinding(MenuItem.IsCheckedProperty, new Binding(nameof(ViewModel.MinTileOverlap))
            {
                Source = ViewModel,
                Mode = BindingMode.OneWay,
                Converter = new IsEqualConverter(),
                ConverterParameter = minTileOverlap
            });
            
            // All overlap items are enabled or disabled together through CanEditMinTileOverlap,
            // using the binding's default mode.
            menuItem.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ViewModel.CanEditMinTileOverlap))
            {
                Source = ViewModel
            });

            return new MenuItemInfo(menuItem, ["_Components", MenuName, MinTileOverlapMenuHeader]);
        }

        public override void UpdateUI()
        {
            base.UpdateUI();
            // Null-conditional because the hand-controller view model exists only after Initialize
            // has succeeded.
            _virtualHandControllerViewModel?.Update();
        }

        public override void Dispose()
        {
            base.Dispose();
            if (_hasOpenedVirtualHandControllerWindow)
                CloseVirtualHandControllerWindow();

            void CloseVirtualHandControllerWindow() => _virtualHandControllerWindow?.Close();
        }
    }
}
