using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Math;

namespace StageXYZ.Models.Settings;

/// <summary>
/// Represents the settings for the stage XYZ component.
/// </summary>
public record StageXYZComponentSettings : BaseComponentSettings<StageXYZComponent>
{
    /// <summary>
    /// Gets the imaging position of the stage.
    /// </summary>
    public required Vector3D ImagingPosition { get; init; }
    
    /// <summary>
    /// Gets the order of moving the axes when changing the position to the imaging position.
    /// </summary>
    public required string ImagingPositionMoveOrder { get; init; }

    /// <summary>
    /// Gets the load position of the stage.
    /// </summary>
    public required Vector3D LoadPosition { get; init; }
    
    /// <summary>
    /// Gets the order of moving the axes when changing the position to the load position or
    /// block exchange position.
    /// </summary>
    public required string LoadPositionMoveOrder { get; init; }

    /// <summary>
    /// Gets the block exchange position of the stage.
    /// </summary>
    public required Vector3D BlockExchangePosition { get; init; }
}
