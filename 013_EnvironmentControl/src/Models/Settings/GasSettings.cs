using SoftwareCommon.Models.Settings.UserSettings;

namespace EnvironmentControl.Models.Settings;

/// <summary>
/// The gas concentrations the regulators hold (GasSettings.json).
/// </summary>
public class GasSettings : BaseUserSettings
{
    /// <summary>
    /// CO2 set value in %.
    /// </summary>
    public required double SetValueCO2 { get; init; }

    /// <summary>
    /// O2 set value in %.
    /// </summary>
    public required double SetValueO2 { get; init; }

    public override object Clone() => MemberwiseClone();
}
