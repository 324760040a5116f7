/*
 * Wraps each of the viewer's displays in an ImageDisplayViewModel, built once in the viewer's
 * display order, and refreshes them together.
 */
using System.Collections.Immutable;
using System.Linq;
using MicroscopeCommon.Services;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI
{
    /// <summary>
    /// One view model per display of the viewer.
    /// </summary>
    public class ImageViewerViewModel : BaseViewModel
    {
        public ImageViewerViewModel(Models.ImageViewer imageViewer, MicroscopeAppServices services)
        {
            Displays = imageViewer.Displays.Select(display => new ImageDisplayViewModel(display, services)).ToImmutableList();
        }

        public IImmutableList<ImageDisplayViewModel> Displays { get; }

        /// <summary>
        /// Displays are updated one after another, and each read can wait up to two seconds for its
        /// image.
        /// </summary>
        public void Update()
        {
            foreach (var display in Displays)
                display.Update();
        }
    }
}
