using SoftwareCommon.Models.Settings.UserSettings;

namespace EnvironmentControl.Models.Settings;

/// <summary>
/// A regulator's learned error integral (%·s) for each set value it has held (PID_EIntegralsCO2.json,
/// PID_EIntegralsO2.json), so that a restart at a known set value resumes with the flow it had learned.
/// </summary>
public class PIDEIntegrals : BaseUserSettings
{
    public Dictionary<double, double> EIntegrals { get; init; } = new();

    public override object Clone() => MemberwiseClone();
}
