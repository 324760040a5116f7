namespace ImageIO.Models;

/// <summary>
/// Detection objective used for an acquisition.
/// </summary>
public record ObjectiveSettings
{
    public string? Objective { get; init; }

    public bool IsMultiImmersion { get; init; }

    public double Magnification { get; init; }

    public double NumericalAperture { get; init; }

    public string? ImmersionMedium { get; init; }

    public double RefractiveIndex { get; init; }
}
