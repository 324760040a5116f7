/*
 * Wires a camera device into the microscope application as a component. Initialize runs the base
 * setup, loads this component's settings and builds the view model. LoadDependencies then finds
 * the stage, image viewer and objective block by the names held in those settings and hands them
 * to the device, and GetUI builds the camera window and a menu entry. Each step returns an error
 * string or null, and a non-null result ends it early. The calls need that order, since
 * LoadDependencies reads _settings and GetUI uses both the view model and the image viewer found
 * earlier.
 */
using Camera.Models.Settings;
using Camera.UI;
using Microsoft.Win32;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using ObjectiveBlock;
using StageXYZ;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Controls;

namespace Camera
{
    public class CameraComponent : BaseDeviceComponent<Services.Devices.CameraDevice, UI.CameraViewModel>
    {
        const string SaveCameraOffsetMenuHeader = "Save camera offset";

        Models.Settings.CameraComponentSettings _settings = null!;
        ImageViewer.ImageViewerComponent _imageViewerComponent = null!;
        UI.CameraViewModel _viewModel = null!;

        protected override CameraViewModel DeviceViewModel => _viewModel;

        public override string? Initialize(string name, string label, MicroscopeAppServices services)
        {
            string? result = base.Initialize(name, label, services);
            if (result != null)
                return result;

            // Any settings error is prefixed so the caller can tell where it came from.
            result = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (result != null)
                return "Settings are not valid. " + result;

            _viewModel = new CameraViewModel(Device, services);

            return null;
        }

        public override string? LoadDependencies(IImmutableList<IComponent> components)
        {
            string? result = base.LoadDependencies(components);
            if (result != null)
                return result;

            // Lookups match on Name only; a missing stage or objective block leaves null, and the
            // ?. passes null for that dependency to the device.
            StageXYZComponent? stageXYZComponent = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;
            _imageViewerComponent = (components.FirstOrDefault(c => c.Name == _settings.ImageViewerName) as ImageViewer.ImageViewerComponent)!;
            ObjectiveBlockComponent? objectiveBlockComponent = components.FirstOrDefault(c => c.Name == _settings.ObjectiveBlockName) as ObjectiveBlockComponent;

            Device.LoadDependencies(stageXYZComponent?.Device, _imageViewerComponent?.ImageViewer, objectiveBlockComponent);

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            ComponentUIBundle result = base.GetUI();
            // GetUI has no error return, so a failure to get the component image is raised as an
            // exception instead.
            string error = Services.SettingsManager.GetComponentImage(Name, out string path);
            if (error != null)
                throw new Exception(error);
            CameraWindow cameraWindow = new CameraWindow(DeviceViewModel, path, _imageViewerComponent.ImageViewerContainerControl);
            MenuItem saveCameraOffsetMenuItem = new()
            {
                Header = SaveCameraOffsetMenuHeader,
                Command = DeviceViewModel.SaveCameraOffsetCommand
            };

            // The menu item sits under the path _Components then this component's MenuName, and
            // runs the view model's save-offset command.
            return result.AddWindows([cameraWindow]).AddMenuItems([new MenuItemInfo(saveCameraOffsetMenuItem, ["_Components", MenuName])]);
        }
    }
}
