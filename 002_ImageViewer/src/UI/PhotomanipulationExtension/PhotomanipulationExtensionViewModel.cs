/*
 * Keeps every photomanipulation overlay view model created for the image displays so they can be
 * refreshed together. The stage device, photomanipulation component and services given at
 * construction are handed to each new overlay.
 */
using System.Collections.Generic;
using ImageViewer.Models.Settings;
using MicroscopeCommon.Services;
using SoftwareCommon.UI.Core;
using StageXYZ.Services.Devices;
using Photomanipulation;


namespace ImageViewer.UI.PhotomanipulationExtension
{
    public class PhotomanipulationExtensionViewModel : BaseViewModel
    {
        readonly MicroscopeAppServices _services;
        readonly StageXYZDevice _stageXYZDevice;
        readonly PhotomanipulationComponent _photomanipulationComponent;


        /// <summary>
        /// Overlays are only added, never removed, so each one created stays in the refresh list.
        /// </summary>
        readonly List<PhotomanipulationOverlayViewModel> _overlays = new();


        public PhotomanipulationExtensionViewModel(StageXYZDevice stageXYZDevice, PhotomanipulationComponent photomanipulationComponent, MicroscopeAppServices services)
        {
            _services = services;
            _stageXYZDevice = stageXYZDevice;

            _photomanipulationComponent = photomanipulationComponent;
        }

        /// <summary>
        /// Runs once per UI update and forwards it to every overlay in creation order.
        /// </summary>
        public void Update()
        {
            foreach (var overlay in _overlays)
                overlay.Update();
        }


        public PhotomanipulationOverlayViewModel CreateNewOverlay(ImageDisplayViewModel imageDisplay)
        {
            var overlay = new PhotomanipulationOverlayViewModel(imageDisplay, _stageXYZDevice, _photomanipulationComponent, _services);
            _overlays.Add(overlay);
            return overlay;
        }
    }
}
