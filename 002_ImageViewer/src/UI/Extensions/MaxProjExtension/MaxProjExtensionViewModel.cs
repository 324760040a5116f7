using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.Extensions.MaxProjExtension
{
    /// <summary>
    /// The viewer's max-projection extension. It has no view, so it only holds the viewer and
    /// has nothing to refresh.
    /// </summary>
    public class MaxProjExtensionViewModel : BaseViewModel
    {
        readonly Models.ImageViewer _imageViewer;

        public MaxProjExtensionViewModel(Models.ImageViewer imageViewer)
        {
            _imageViewer = imageViewer;
        }

        public void Update()
        {
        }
    }
}
