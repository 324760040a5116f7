using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings;

/// <summary>
/// Settings a component keeps per objective, in the objective directory.
/// </summary>
public interface IObjectiveSettings : ISettings
{
}
