/*
 * Builds the image viewer view model and one view model per overlay extension from the shared
 * model, stage device, settings and services, and fans periodic updates out to them. The
 * photomanipulation extension exists only when a photomanipulation component was supplied.
 */
using ImageViewer.Models.Settings;
using ImageViewer.UI.Extensions;
using ImageViewer.UI.IlluminationExtension;
using ImageViewer.UI.PhotomanipulationExtension;
using ImageViewer.UI.PositionExtension;
using MicroscopeCommon.Services;
using SoftwareCommon.UI.Core;
using StageXYZ.Services.Devices;
using Photomanipulation;
using ImageViewer.UI.Extensions.MaxProjExtension;

namespace ImageViewer.UI
{
    public class ImageViewerContainerViewModel : BaseViewModel
    {

        public ImageViewerContainerViewModel(Models.ImageViewer imageViewer, StageXYZDevice stageXYZDevice, PhotomanipulationComponent photomanipulationComponent, ImageViewerComponentSettings settings, MicroscopeAppServices services)
        {
            // The viewer view model wraps the model passed in, which the max-projection extension
            // below also shares.
            ImageViewer = new(imageViewer, services);

            MaxProjExtension = new(imageViewer);

            PositionExtension = new(stageXYZDevice);

            // When no photomanipulation component is present, this property stays null, and Update
            // guards for that with the null-conditional call.
            if (photomanipulationComponent != null)
                PhotomanipulationExtension = new(stageXYZDevice, photomanipulationComponent, services);

            IlluminationExtension = new(settings);
        }



        public ImageViewerViewModel ImageViewer { get; }

        public MaxProjExtensionViewModel MaxProjExtension { get; }

        public PositionExtensionViewModel PositionExtension { get; }

        public PhotomanipulationExtensionViewModel PhotomanipulationExtension { get; }

        public IlluminationExtensionViewModel IlluminationExtension { get; }



        public void Update()
        {
            // Only the viewer, max-projection and photomanipulation view models are refreshed
            // here; position and illumination have no Update call.
            ImageViewer.Update();
            MaxProjExtension.Update();
            PhotomanipulationExtension?.Update();
        }
    }
}
