/*
 * Fetches an X, Y or Z maximum projection and optionally crops it. The projection provider comes
 * from the device image provider's optional data. The dataset position starts from the buffer's
 * current metadata, with any given overrides applied. The image is produced by a task run through
 * the task orchestrator. Errors along the way come back as error responses, and only an unknown
 * projection type throws.
 */
using ImageIO.Models;
using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Utilities;
using System;
using System.ComponentModel;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands;

internal class GetMaxProjectionCommand : BaseCommand<CameraDevice>
{
    /// <summary>
    /// Matched case-sensitively against "X", "Y" and "Z", so lowercase values throw in Apply.
    /// </summary>
    [DefaultValue("Z")]
    public string ProjectionType { get; init; } = "Z";

    [DefaultValue(1)]
    public int ViewIndex { get; init; } = 1;

    /// <summary>
    /// One-based; Apply lowers it by one, and each null coordinate below falls back to the buffer's
    /// current metadata.
    /// </summary>
    [DefaultValue(1)]
    public int ChannelIndex { get; init; } = 1;

    [DefaultValue(null)]
    public int? TimePoint { get; init; }

    [DefaultValue(null)]
    public string? SettingsProfile { get; init; }

    [DefaultValue(null)]
    public string? Position { get; init; }

    [DefaultValue(null)]
    public Vector2I? TileId { get; init; }

    /// <summary>
    /// A null Width or Height means the full image size, and a null Left or Top centres the crop on
    /// that axis.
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
        // Determine the key based on projection type
        string key = ProjectionType switch
        {
            "X" => "MaxX",
            "Y" => "MaxY",
            "Z" => "MaxZ",
            _ => throw new ArgumentException($"Invalid projection type: {ProjectionType}. Must be 'Z', 'Y', or 'X'.")
        };

        // Get the max projection provider from optional data
        var maxProvider = source.ImageProvider?.GetOptionalData(key) as ImageIO.Services.ImageProviders.IImageProvider;
        // Null when the device has no image provider, or when the optional data for the key is
        // missing or is not an image provider.
        if (maxProvider is null)
            return new GetProjectionResponse("No max projection available for the specified projection type.");

        // Create the dataset position
        var currentMetadata = source.Buffer.Metadata;
        // Plane is fixed at 1, and the channel is converted to zero-based while the view index
        // passes through unchanged.
        DatasetPosition datasetPosition = new(currentMetadata.TimePoint, currentMetadata.SettingsProfile, currentMetadata.Position, currentMetadata.TileId,
            1, ViewIndex, ChannelIndex - 1);
        if (TimePoint is not null)
            datasetPosition = datasetPosition with { TimePoint = TimePoint.Value };
        if (SettingsProfile is not null)
            datasetPosition = datasetPosition with { SettingsProfile = SettingsProfile };
        if (Position is not null)
            datasetPosition = datasetPosition with { Position = Position };
        if (TileId is not null)
            datasetPosition = datasetPosition with { TileId = TileId.Value };
        var imageSize = maxProvider.GetImageMetadata(datasetPosition)?.ImageSize;
        if (imageSize is null)
            return new GetProjectionResponse("No max projection metadata available for the specified dataset position.");

        // Get an image from the max projection provider
        var task = maxProvider.GetImage(datasetPosition);
        if (task is null)
            return new GetProjectionResponse("No max projection image available for the specified dataset position.");

        // A GUID keeps the task name unique per call, and ReleaseTask uses the same name.
        var taskName = $"GetMaxProjection-{Guid.NewGuid()}";
        byte[] data;
        try
        {
            // Run the provider task
            source.Services.TaskOrchestrator.AddPendingTask(task, taskName, TaskPriority.High);
            var taskResult = source.Services.TaskOrchestrator.WaitForTask(task.Id, -1, ct);
            if (taskResult.IsCancelled)
                return new GetProjectionResponse("Max projection task was cancelled.");
            if (!taskResult.IsSuccessful)
                return new GetProjectionResponse($"Failed to compute max projection: {taskResult.ErrorMessage}");
            data = (byte[])taskResult.Data!;
        }
        finally
        {
            // Runs on every exit from the try, including the cancelled and failed early returns.
            source.Services.TaskOrchestrator.ReleaseTask(task.Id, taskName);
        }

        // Crop the image
        var cropWidth = Width ?? imageSize.Width;
        var cropHeight = Height ?? imageSize.Height;
        // Example: an image 2048 wide with Width 512 and no Left gives 1024 - 256 = 768, a centred
        // span from 768 to 1280.
        var cropLeft = Left ?? ((imageSize.Width / 2) - (cropWidth / 2));
        var cropTop = Top ?? ((imageSize.Height / 2) - (cropHeight / 2));
        // A full-size request returns the bytes uncropped and ignores Left and Top.
        if (cropWidth == imageSize.Width && cropHeight == imageSize.Height)
            return new GetProjectionResponse(null) { Width = cropWidth, Height = cropHeight, Data = data };

        // Keeps the rectangle inside the image. For example, width 2048 with cropWidth 512 rejects
        // any cropLeft above 1536.
        if (cropWidth <= 0 || cropHeight <= 0 || cropLeft < 0 || cropTop < 0 ||
            cropLeft > imageSize.Width - cropWidth || cropTop > imageSize.Height - cropHeight)
            return new GetProjectionResponse($"Crop region is outside the image bounds ({imageSize.Width}x{imageSize.Height}).");

        var cropData = new byte[cropWidth * cropHeight * imageSize.BytesPerPixel];
        try
        {
            // Passes the source row stride in bytes and the bytes per pixel, followed by the start
            // and end column and row, each end being start plus size.
            ImageIO.Utilities.ImageUtils.Crop(data, cropData, imageSize.Width * imageSize.BytesPerPixel, imageSize.BytesPerPixel,
                cropLeft, cropLeft + cropWidth, cropTop, cropTop + cropHeight);
        }
        catch (Exception ex)
        {
            return new ImageGetResponse($"Failed to crop image: {ex.Message}");
        }

        return new GetProjectionResponse(null) { Width = cropWidth, Height = cropHeight, Data = cropData };
    }
}
