using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

/// <summary>
/// Address of one 2-D image in a dataset. TimePoint, SettingsProfile, Position and TileId name the
/// stack; Plane and View are 1-based, Channel is 0-based.
/// </summary>
public record DatasetPosition(int TimePoint, string? SettingsProfile, string? Position, Vector2I TileId, int Plane, int View, int Channel);
