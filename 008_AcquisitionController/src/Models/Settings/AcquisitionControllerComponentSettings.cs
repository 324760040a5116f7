/*
 * Holds the acquisition controller component's configuration as an init-only record of channel
 * numbers, names, voltages and numeric factors, tied to AcquisitionControllerComponent through the
 * generic base. Members marked required must be supplied when an instance is created. The
 * remaining members take their initializer value or, failing that, the type default.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;

namespace AcquisitionController.Models.Settings;

public record AcquisitionControllerComponentSettings : BaseComponentSettings<AcquisitionControllerComponent>
{
    public required IImmutableList<string> IlluminNames { get; init; }

    public required IImmutableDictionary<string, string> IlluminLabels { get; init; }

    public required IImmutableDictionary<string, int> IlluminAOChannels { get; init; }

    /// <summary>
    /// The attribute and the initializer both give 5, so the value is the same whether or not the
    /// loader honours DefaultValue; keep the two in step.
    /// </summary>
    [DefaultValue(5)]
    public int IlluminAOMaxVoltage { get; init; } = 5;

    public required IImmutableDictionary<string, int> IlluminDOChannels { get; init; }

    public required int Camera1DOChannel { get; init; }

    public required int Camera2DOChannel { get; init; }

    public required int CameraReadoutTime { get; init; }

    public required int FrameDOChannel { get; init; }

    /// <summary>
    /// This is neither required nor initialized, so it stays null when not supplied, unlike
    /// CameraName.
    /// </summary>
    public string IlluminModule1Name { get; init; }

    public string IlluminModule2Name { get; init; }

    public required string CameraName { get; init; }

    public required string ObjectiveBlockName { get; init; }

    public int Scanner1AO { get; init; }

    public int Scanner2AO { get; init; }

    public int Scanner3AO { get;init; }

    public int Scanner4AO { get; init; }

    public double Scanner1Factor { get; init; }

    public double Scanner2Factor { get; init; }

    public double Scanner3Factor { get; init; }

    public double Scanner4Factor { get; init; }

    /// <summary>
    /// There is no initializer here, so the 0 comes from the double default and the attribute only
    /// restates it.
    /// </summary>
    [DefaultValue(0)]
    public double Scanner2To3Factor { get; init; }

    public string PhotomanName { get; init; }

    public int PhotomanShutterDO { get; init; }

    public int PhotomanExternalDO { get; init; }

    public int PhotomanExternalAO { get; init; }

    public IImmutableList<double> PhotomanExternalPercentage { get; init; }

    public IImmutableList<double> PhotomanExternalVoltage { get; init; }

    public double PhotomanScannerFactor { get; init; }
}
