namespace SoftwareCommon.Models.Settings;

/// <summary>
/// Anything a settings manager loads from or saves to a file.
/// </summary>
public interface ISettings
{
}
