using System.ComponentModel;

namespace IlluminationModule.Models.Settings;

/// <summary>
/// The offset values for objectives.
/// </summary>
public record ObjectiveOffsets
{
    /// <summary>
    /// X axis translation offset in mm.
    /// </summary>
    [DefaultValue(0)]
    public double TranslationX { get; init; }

    /// <summary>
    /// X axis rotation offset in degree.
    /// </summary>
    [DefaultValue(0)]
    public double RotationX { get; init; }

    /// <summary>
    /// The minimum value for X axis rotation in degree.
    /// </summary>
    [DefaultValue(null)]
    public double? MinRotationX { get; init; }

    /// <summary>
    /// The maximum value for X axis rotation in degree.
    /// </summary>
    [DefaultValue(null)]
    public double? MaxRotationX { get; init; }

    /// <summary>
    /// Z axis translation offset in mm.
    /// </summary>
    [DefaultValue(0)]
    public double TranslationZ { get; init; }

    /// <summary>
    /// Z axis rotation offset in degree.
    /// </summary>
    [DefaultValue(0)]
    public double RotationZ { get; init; }
}
