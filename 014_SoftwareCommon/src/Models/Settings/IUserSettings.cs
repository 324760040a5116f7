/*
 * Marks settings that FileSettingsManager.LoadUserSettings can load, converting the JSON first
 * when asked.
 */
namespace SoftwareCommon.Models.Settings;

public interface IUserSettings : ISettings
{
}
