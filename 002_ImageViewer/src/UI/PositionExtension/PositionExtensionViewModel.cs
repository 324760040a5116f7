/*
 * Holds the stage device and creates a position overlay view model for each image display.
 */
using StageXYZ.Services.Devices;

namespace ImageViewer.UI.PositionExtension
{
    public class PositionExtensionViewModel
    {
        readonly StageXYZDevice _stageXYZDevice;


        public PositionExtensionViewModel(StageXYZDevice stageXYZDevice)
        {
            _stageXYZDevice = stageXYZDevice;
        }


        public PositionOverlayViewModel CreateNewOverlay(ImageDisplayViewModel imageDisplay)
        {
            return new(imageDisplay, _stageXYZDevice);
        }
    }
}
