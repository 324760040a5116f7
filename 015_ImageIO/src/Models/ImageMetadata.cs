using System.Collections.Immutable;
using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

/// <summary>
/// Metadata of one acquisition (one stack per channel and view). Coordinates are the stage
/// coordinates of the stack: its centre in Z, the image centre in X and Y. Voxel sizes are in
/// micrometres.
/// </summary>
public record ImageMetadata
{
    public int TimePoint { get; init; }

    public string? SettingsProfile { get; init; }

    public string? Position { get; init; }

    public Vector2I TileId { get; init; }

    public DateTime AcquisitionDateTime { get; init; }

    public double TimeDelta { get; init; }

    public double? TimeInterval { get; init; }

    public double VoxelXSize { get; init; }

    public double VoxelYSize { get; init; }

    public double? VoxelZSize { get; init; }

    public Vector3D Coordinates { get; init; }

    public int ZStackDirection { get; init; } = 1;

    public ImageSize ImageSize { get; init; } = new();

    public bool HasContiguousTiles { get; init; }

    public IImmutableList<string> ChannelNames { get; init; } = ImmutableList<string>.Empty;

    public IImmutableList<ImageColor> ChannelColors { get; init; } = ImmutableList<ImageColor>.Empty;

    public IImmutableList<bool> IsChannelAvailable { get; init; } = ImmutableList<bool>.Empty;

    public int DarkOffset { get; init; }

    public IImmutableList<Quad2D>? ShadingCorrectionFactors { get; init; }

    public ObjectiveSettings? ObjectiveSettings { get; init; }

    public string? JetrawIdentifier { get; init; }

    public string? CompanyName { get; init; }

    public string? SoftwareName { get; init; }

    public Version? SoftwareVersion { get; init; }

    /// <summary>
    /// Set by whoever builds the metadata of a photomanipulation acquisition: such acquisitions
    /// write no projections and are not read back from disk.
    /// </summary>
    public bool IsPhotomanipulation { get; init; }
}
