/*
 * Fetches one plane of the device's image data at a chosen dataset position and optionally crops
 * it. The position is built from the buffer's current metadata plus any overrides. The image size
 * is read from the provider's metadata, and the provider's image task is run through the task
 * orchestrator. The bytes are then returned whole or copied out as a sub-rectangle, with failures
 * returned as error responses.
 */
using ImageIO.Models;
using ImageIO.Utilities;
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using System;
using System.ComponentModel;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands;

internal class ImageGetCommand : BaseCommand<CameraDevice>
{
    /// <summary>
    /// Plane and view index pass through unchanged, while ChannelIndex is one-based and Apply
    /// lowers it by one, so channel 1 becomes 0.
    /// </summary>
    [DefaultValue(1)]
    public int Plane { get; init; } = 1;

    [DefaultValue(1)]
    public int ViewIndex { get; init; } = 1;

    [DefaultValue(1)]
    public int ChannelIndex { get; init; } = 1;

    /// <summary>
    /// Each null coordinate falls back to the buffer's current metadata.
    /// </summary>
    [DefaultValue(null)]
    public int? TimePoint { get; init; }

    [DefaultValue(null)]
    public string? SettingsProfile { get; init; }

    [DefaultValue(null)]
    public string? Position { get; init; }

    [DefaultValue(null)]
    public Vector2I? TileId { get; init; }

    /// <summary>
    /// A null Width or Height means the full size, and a null Left or Top centres the crop on that
    /// axis.
    /// </summary>
    [DefaultValue(null)]
    public int? Left { get; init; }

    [DefaultValue(null)]
    public int? Top { get; init; }

    [DefaultValue(null)]
    public int? Width { get; init; }

    [DefaultValue(null)]
    public int? Height { get; init; }

    public override IResponse Apply(CameraDevice source, CancellationToken ct)
    {
        var imageProvider = source.ImageProvider;
        if (imageProvider is null)
            return new ImageGetResponse("No image available.");

        var currentMetadata = source.Buffer.Metadata;
        DatasetPosition datasetPosition = new(currentMetadata.TimePoint, currentMetadata.SettingsProfile, currentMetadata.Position, currentMetadata.TileId,
            Plane, ViewIndex, ChannelIndex - 1);
        if (TimePoint is not null)
            datasetPosition = datasetPosition with { TimePoint = TimePoint.Value };
        if (SettingsProfile is not null)
            datasetPosition = datasetPosition with { SettingsProfile = SettingsProfile };
        if (Position is not null)
            datasetPosition = datasetPosition with { Position = Position };
        if (TileId is not null)
            datasetPosition = datasetPosition with { TileId = TileId.Value };
        // Reading the size first rejects a position without metadata before any task is queued.
        var imageSize = imageProvider.GetImageMetadata(datasetPosition)?.ImageSize;
        if (imageSize is null)
            return new GetProjectionResponse("No metadata available for the specified dataset position.");

        var task = imageProvider.GetImage(datasetPosition);
        if (task is null)
            return new GetProjectionResponse("No image available for the specified dataset position.");

        // A new GUID per call keeps the task name unique, and ReleaseTask in the finally block
        // uses the same name.
        var taskName = $"GetImage-{Guid.NewGuid()}";
        byte[] data;
        try
        {
            // Get the image
            source.Services.TaskOrchestrator.AddPendingTask(task, taskName, TaskPriority.High);
            // Waits on the task with the caller's token; the finally block releases the task on
            // every exit, including these early returns.
            var taskResult = source.Services.TaskOrchestrator.WaitForTask(task.Id, -1, ct);
            if (taskResult.IsCancelled)
                return new ImageGetResponse("Image task was cancelled.");
            if (!taskResult.IsSuccessful)
                return new ImageGetResponse($"Failed to get image: {taskResult.ErrorMessage}");
            data = (byte[])taskResult.Data!;
        }
        finally
        {
            // Clean up
            source.Services.TaskOrchestrator.ReleaseTask(task.Id, taskName);
        }

        // Crop the image
        var cropWidth = Width ?? imageSize.Width;
        var cropHeight = Height ?? imageSize.Height;
        // Example: height 1080 with Height 200 and no Top gives 540 - 100 = 440. Integer division
        // rounds odd sizes down, so width 1001 with Width 100 gives 500 - 50 = 450.
        var cropLeft = Left ?? ((imageSize.Width / 2) - (cropWidth / 2));
        var cropTop = Top ?? ((imageSize.Height / 2) - (cropHeight / 2));
        // A full-size request returns the original bytes unchanged and ignores Left and Top.
        if (cropWidth == imageSize.Width && cropHeight == imageSize.Height)
            return new ImageGetResponse(null) { Width = cropWidth, Height = cropHeight, Data = data };

        // Example: image width 1024 with cropWidth 300 allows cropLeft up to 724, since 725 would
        // push the right edge past 1024.
        if (cropWidth <= 0 || cropHeight <= 0 || cropLeft < 0 || cropTop < 0 ||
            cropLeft > imageSize.Width - cropWidth || cropTop > imageSize.Height - cropHeight)
            return new ImageGetResponse($"Crop region is outside the image bounds ({imageSize.Width}x{imageSize.Height}).");

        var cropData = new byte[cropWidth * cropHeight * imageSize.BytesPerPixel];
        try
        {
            // Row stride is the full source row in bytes, and each end is given as start plus
            // size.
            ImageUtils.Crop(data, cropData, imageSize.Width * imageSize.BytesPerPixel, imageSize.BytesPerPixel,
                cropLeft, cropLeft + cropWidth, cropTop, cropTop + cropHeight);
        }
        catch (Exception ex)
        {
            return new ImageGetResponse($"Failed to crop image: {ex.Message}");
        }

        return new ImageGetResponse(null) { Width = cropWidth, Height = cropHeight, Data = cropData };
    }
}
