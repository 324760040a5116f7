using ImageIO.Services.ImageWriters;
using SoftwareCommon.Models.Experiment;
using SoftwareCommon.Models.Math;
using System;
using System.Collections.Immutable;
using ImageIO.Models;

namespace Camera.Models;
/// <summary>
/// Class representing media (images, video) acquisition parameters.
/// </summary>
public record AcquisitionParameters
{
    /// <summary>
    /// Gets the number of frames to be captured.
    /// If the value is 1, it indicates a single image.
    /// </summary>
    public required int FrameCount { get; init; }
    /// <summary>
    /// Gets the position name of these acquisition parameters. Same for all tiles.
    /// </summary>
    public required string Position { get; init; }
    /// <summary>
    /// Gets the settings profile name of these acquisition parameters.
    /// </summary>
    public required string SettingsProfile { get; init; }
    /// <summary>
    /// Gets the time-lapse time point index.
    /// </summary>
    public required int TimePoint { get; init; }
    /// <summary>
    /// Gets the tile id of these acquisition parameters. (0, 0) corresponds to the top left tile.
    /// </summary>
    public required Vector2I TileId { get; init; }
    /// <summary>
    /// Gets the tile count in x and y, that is the number of columns and rows.
    /// </summary>
    public required Vector2I TileCount { get; init; }
    /// <summary>
    /// Gets the list of channel names.
    /// </summary>
    public required IImmutableList<string> ChannelNames { get; init; }
    /// <summary>
    /// Gets the list of channel colors.
    /// </summary>
    public required IImmutableList<ImageColor> ChannelColors { get; init; }
    /// <summary>
    /// Gets list of channel sequences. Each sublist represents stack order to acquire multichannel images.
    /// For example:
    /// 
    /// [[0, 1], [1, 0], [0, 1]] means three stacks, each stack starts with channel 0.
    /// 
    /// [[0], [1]] means two stacks, stacks have one channel.
    /// </summary>
    public required IImmutableList<IImmutableList<int>> ChannelSequence { get; init; }
    /// <summary>
    /// Gets list of camera sequences. Each sublist represents stack order to acquire multicamera images.
    /// For example:
    /// 
    /// [[0, 1], [1, 0], [0, 1]] means three stacks, each stack starts with camera 0.
    /// 
    /// [[0], [1]] means two stacks, stacks have one camera.
    /// </summary>
    public required IImmutableList<IImmutableList<int>> CameraSequence { get; init; }
    /// <summary>
    /// Gets the number of channels.
    /// </summary>
    public int ChannelCount => ChannelNames.Count;
    /// <summary>
    /// Gets a value indicating whether side view 1 is acquired or not.
    /// </summary>
    public required bool View1 { get; init; }
    /// <summary>
    /// Gets a value indicating whether side view 2 is acquired or not.
    /// </summary>
    public required bool View2 { get; init; }
    /// <summary>
    /// Gets experiment directory path relative to experiment base directory.
    /// </summary>
    public required string ExperimentDirectory { get; init; }
    /// <summary>
    /// Gets acquisition date and time.
    /// </summary>
    public required DateTime AcquisitionDateTime { get; init; }
    /// <summary>
    /// Gets the minimum time delta between the acquisition of individual captures.
    /// This time delta acts like a limit, that is the actually measured time between captures can be higher.
    /// </summary>
    public required double TimeDelta { get; init; }
    /// <summary>
    /// Gets the time between individual time-laps.
    /// Value 0 or null means that time-laps are acquired after one another, no waiting time.
    /// </summary>
    public required double? TimeInterval { get; init; }
    /// <summary>
    /// Gets the coordinates in micrometers of the current position in x, y and z.
    /// </summary>
    public required Vector3D Coordinates { get; init; }
    /// <summary>
    /// Gets the voxel size in z, distance in micrometers between individual stacks.
    /// </summary>
    public required double? VoxelSizeZ { get; init; }
    /// <summary>
    /// Gets the image writer.
    /// </summary>
    public required IImageWriter ImageWriter { get; init; }
}
