namespace SoftwareCommon.Services.SettingsManager;

/// <summary>
/// Loads and saves settings; the application's own manager adds where each settings file lives.
/// </summary>
public interface ISettingsManager
{
}
