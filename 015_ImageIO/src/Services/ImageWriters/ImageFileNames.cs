using System.IO;
using ImageIO.Models;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageWriters;

/// <summary>
/// Where the writers put an image and the readers find it: one folder per time point, one file
/// per stack (channel and view; tile and projection in the name), and for PNG one per plane.
/// Channel and view are counted from 1 in the names.
/// </summary>
public static class ImageFileNames
{
    public static string GetPath(string directory, ImageFormat format, int timePoint, string? settingsProfile, string? position,
        Vector2I tileId, int channel, int view, int plane, string? projectionKey)
    {
        string name = $"{settingsProfile}_{position}_X{tileId.X}_Y{tileId.Y}_CH{channel + 1}_V{view + 1}";
        if (projectionKey is not null) name += "_" + projectionKey;

        name += format == ImageFormat.Png ? $"_Z{plane:D4}.png" : ".ome.tif";
        return Path.Combine(directory, $"TP{timePoint:D4}", name);
    }
}
