/*
 * Describes the image currently in the device buffer: its dimensions, position, settings profile,
 * time point, voxel sizes and the objective's numerical aperture. It returns an error response
 * when the buffer has no metadata or the metadata lacks objective settings.
 */
using ImageIO.Models;
using MicroscopeCommon.Models.Commands;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands;

internal class ImageInfoGetCommand : BaseCommand<CameraDevice>
{
    public override IResponse Apply(CameraDevice source, CancellationToken ct)
    {
        ImageMetadata? imageMetadata = source.Buffer.Metadata;
        // Objective settings are checked too, because the numerical aperture is read from them
        // below.
        if (imageMetadata is null)
            return new ImageInfoGetResponse("No image available!");
        else if (imageMetadata.ObjectiveSettings is null)
            return new ImageInfoGetResponse("No objective settings available!");
        else
        {
            // Planes, Channels and Views come straight from the image size, so they are counts,
            // not the one-based indices the other commands take.
            ImageSize imageSize = imageMetadata.ImageSize;
            return new ImageInfoGetResponse(null)
            {
                Width = imageSize.Width,
                Height = imageSize.Height,
                Planes = imageSize.Planes,
                Channels = imageSize.Channels,
                Views = imageSize.Views,
                Position = imageMetadata.Position,
                Settings = imageMetadata.SettingsProfile,
                TimePoint = imageMetadata.TimePoint,
                VoxelX = imageMetadata.VoxelXSize,
                VoxelY = imageMetadata.VoxelYSize,
                VoxelZ = imageMetadata.VoxelZSize,
                NumericalAperture = imageMetadata.ObjectiveSettings.NumericalAperture,
            };
        }
    }
}
