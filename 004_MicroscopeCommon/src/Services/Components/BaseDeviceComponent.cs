/*
 * Component base that owns one device of type D. It creates and initializes the device, then
 * starts the device's worker thread and connects it at Start, and passes disposal, pending
 * changes, user settings and command execution to it. Device errors come back as strings prefixed
 * with the component label. Its UI adds Connect and Disconnect menu items whose handlers show any
 * error through the prompt service, and each UpdateUI refreshes the subclass's view model.
 */
using System;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeCommon.UI.Core;
using MicroscopeCommon.Models.Commands.Executors;
using SoftwareCommon.Models.AppState;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Serializers.Settings.UserSettings;
using SoftwareCommon.UI.Core;
using SysPath = System.IO.Path;
using MicroscopeCommon.Models.Commands;

namespace MicroscopeCommon.Services.Components
{
    public abstract class BaseDeviceComponent<D, VM> : BaseComponent, IDeviceComponent, ICommandExecutorOwner, IUserSettingsOwner where D : IDevice where VM : DeviceViewModel
    {
        // Internal constants
        private const string ConnectMenuHeader = "Connect";
        private const string DisconnectMenuHeader = "Disconnect";

        // Public properties
        public D Device { get; private set; }
        IDevice IDeviceComponent.Device => Device;
        /// <summary>
        /// Commands sent to this component are executed by its device.
        /// </summary>
        public ICommandExecutor CommandExecutor => Device;

        // Protected properties
        protected abstract VM DeviceViewModel { get; }
        /// <summary>
        /// Menu entry text; for example label Stage and name stage1 give Stage (stage1).
        /// </summary>
        protected string MenuName => Label + " (" + Name + ")";
        public bool HasPendingChanges => Device.HasPendingChanges;

        // Public methods
        public override string? Initialize(string name, string label, MicroscopeAppServices services)
        {
            // The base call stores name, label and services first, so Label is set for the error
            // messages below and Services for the menu handlers.
            string? result = base.Initialize(name, label, services);

            if (result != null)
            {
                return result;
            }

            // D needs a public parameterless constructor; the device is initialized with the
            // component name.
            Device = Activator.CreateInstance<D>();
            result = Device.Initialize(name, services);

            if (result != null)
            {
                return $"Could not initialize the device of '{Label}'. " + result;
            }

            return null;
        }

        public override string? Start()
        {
            string? result = base.Start();
            if (result != null)
            {
                return result;
            }

            // The device thread is started before Connect; the view model is refreshed and startup
            // settings selected only once connecting succeeded, and on failure Start returns
            // early.
            Device.StartDeviceThread();

            DeviceTaskResult connectRes = Device.Connect();

            if (connectRes.Error != null)
            {
                return $"Could not connect to the device of '{Label}'. " + connectRes.Error;
            }

            DeviceViewModel.Update();

            DeviceViewModel.SelectStartupSettings();

            return null;
        }

        public override void Dispose()
        {
            base.Dispose();

            Device.Dispose();
        }

        /// <summary>
        /// Returns the UI elements for this component.
        /// </summary>
        public override ComponentUIBundle GetUI()
        {
            ComponentUIBundle cui = base.GetUI();

            // Create Menu items:

            MenuItem connectMenuItem = new()
            {
                Header = ConnectMenuHeader
            };
            connectMenuItem.Click += ConnectMenuItemOnClick;

            MenuItem disconnectMenuItem = new()
            {
                Header = DisconnectMenuHeader
            };
            disconnectMenuItem.Click += DisconnectMenuItemOnClick;

            // Both items share this path, so they appear together in one submenu per component
            // under _Components.
            ImmutableList<string> menuPath = ["_Components", MenuName];

            return cui.AddMenuItems([
                new MenuItemInfo(connectMenuItem, menuPath),
                new MenuItemInfo(disconnectMenuItem, menuPath),
            ]);
        }

        public override void UpdateUI()
        {
            base.UpdateUI();

            DeviceViewModel.Update();
        }

        public string? SaveUserSettings(string directory)
        {
            return Device.SaveUserSettings(directory);
        }

        public void FreezeUserSettings()
        {
            Device.FreezeUserSettings();
        }

        public void UnfreezeUserSettings()
        {
            Device.UnfreezeUserSettings();
        }

        // Private methods
        private void ConnectMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            // The property pattern skips a null result; only a non-null Error is shown to the
            // user.
            if (Device.BeginConnect() is { } res && res.Error != null)
            {
                Services.PromptService.ShowError("Connect: " + res.Error);
            }
        }

        private void DisconnectMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            if (Device.BeginDisconnect() is { } res && res.Error != null)
            {
                Services.PromptService.ShowError("Disconnect: " + res.Error);
            }
        }
    }
}
