using MicroscopeCommon.Models.Settings;

namespace TimeLapseController.Models.Settings;

/// <summary>
/// Settings of <see cref="TimeLapseControllerComponent"/>, as the settings converters write them:
/// the names of the components an acquisition uses.
/// </summary>
public record TimeLapseControllerComponentSettings : BaseComponentSettings<TimeLapseControllerComponent>
{
    public bool VerifyCameraImageReceived { get; init; }

    public required string StageXYZName { get; init; }

    public required string CameraName { get; init; }

    public required string AcquisitionControllerName { get; init; }

    public required string ObjectiveBlockName { get; init; }

    /// <summary>
    /// Devices set before an acquisition, for example the filter wheels and illumination modules.
    /// </summary>
    public required List<string> SettableDevices { get; init; }

    /// <summary>
    /// This and the three below are written only when photomanipulation is present.
    /// </summary>
    public string? PhotomanName { get; init; }

    public string? IlluminationFilterWheelName { get; init; }

    public List<string>? EmissionFilterWheelsName { get; init; }

    public string? PhotomanipulationEmissionFilter { get; init; }
}
