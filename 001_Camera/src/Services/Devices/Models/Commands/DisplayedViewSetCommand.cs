/*
 * Switches the selected image display to another view after checking that the one-based view
 * number lies between 1 and the device's configured view count.
 */
using ImageViewer.Models;
using MicroscopeCommon.Models.Commands;
using System;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands;

internal class DisplayedViewSetCommand : BaseCommand<CameraDevice>
{
    public required int View { get; init; }

    public override IResponse Apply(CameraDevice source, CancellationToken ct)
    {
        if (View < 1 || View > source.DeviceSettings.Views)
            return new BaseResponse($"View is not valid, should be between 1 and {source.DeviceSettings.Views}.");

        // A bad view number gives an error response, but a missing selected display throws
        // instead.
        ImageDisplay? imageDisplay = source.ImageViewer.SelectedDisplay ?? throw new Exception("Selected display doesn't exist");
        // Replaces the position with a copy that differs only in View, so time point, channel and
        // the other coordinates are kept.
        imageDisplay.DatasetPosition = imageDisplay.DatasetPosition with { View = View };

        return new BaseResponse();
    }
}
