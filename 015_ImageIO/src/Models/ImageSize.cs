using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

/// <summary>
/// Dimensions of a dataset: Width x Height pixels of BytesPerPixel each, per plane, channel, view,
/// tile and time point.
/// </summary>
public record ImageSize
{
    public int Width { get; init; }

    public int Height { get; init; }

    public int TimePoints { get; init; }

    public int Planes { get; init; }

    public int Channels { get; init; }

    public int Views { get; init; }

    public Vector2I Tiles { get; init; }

    public int BytesPerPixel { get; init; }
}
