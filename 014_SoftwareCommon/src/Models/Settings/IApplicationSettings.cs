namespace SoftwareCommon.Models.Settings;

/// <summary>
/// Application settings carry the version the settings converters read.
/// </summary>
public interface IApplicationSettings : ISettings
{
    string Version { get; }
}
