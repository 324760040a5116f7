/*
 * Hosts the image viewer as a microscope application component, returning an error string from
 * each lifecycle step and null on success. Initialize loads the component settings and creates the
 * viewer model. LoadDependencies finds the stage component, which is required, and the
 * photomanipulation component, which is optional, and builds the container view model from them.
 * GetUI and UpdateUI depend on that view model, so the host must call Initialize and
 * LoadDependencies first.
 */
using System.Collections.Immutable;
using System.Linq;
using ImageViewer.Models.Settings;
using ImageViewer.UI;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using StageXYZ;
using Photomanipulation;

namespace ImageViewer
{
    public class ImageViewerComponent : BaseComponent
    {
        ImageViewerComponentSettings _settings = null!;

        ImageViewerContainerViewModel _imageViewerContainerViewModel = null!;



        public Models.ImageViewer ImageViewer { get; private set; } = null!;

        public ImageViewerContainerControl ImageViewerContainerControl { get; private set; }



        public override string Initialize(string name, string label, MicroscopeAppServices services)
        {
            string error = base.Initialize(name, label, services);
            if (error != null)
                return error;

            // The settings are looked up by this component's name; a failure is returned with a
            // prefix and stops initialization before the viewer model is created.
            error = services.SettingsManager.LoadComponentSettings<ImageViewerComponentSettings>(name, out _settings!);
            if (error != null)
                return "Settings are not valid. " + error;

            ImageViewer = new();

            return null!;
        }

        public override string LoadDependencies(IImmutableList<IComponent> components)
        {
            string error = base.LoadDependencies(components);
            if (error != null) return error;

            // The match is by the configured name, and the cast yields null when the named
            // component is not a StageXYZComponent, so both cases give the same error.
            var stageXYZComponent = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;
            if (stageXYZComponent == null) return $"Stage component '{_settings.StageXYZName}' not found.";

            // This one is not checked, so a missing or wrongly typed component leaves null, and
            // the container view model then skips the photomanipulation extension.
            var photomanComponent = components.FirstOrDefault(c => c.Name == _settings.PhotomanName) as PhotomanipulationComponent;

            _imageViewerContainerViewModel = new(ImageViewer, stageXYZComponent.Device, photomanComponent, _settings, Services);

            return null!;
        }

        public override ComponentUIBundle GetUI()
        {
            // The control is built before the base call, so whatever the base bundles can already
            // see the new control.
            ImageViewerContainerControl = new(_imageViewerContainerViewModel);

            return base.GetUI();
        }
        public override void UpdateUI()
        {
            base.UpdateUI();
            // Forwards the periodic refresh to the viewer and its extensions.
            _imageViewerContainerViewModel.Update();
        }

    }
}
