namespace IlluminationModule.Models.Settings;

/// <summary>
/// The illumination module panel location.
/// </summary>
public enum IlluminationModulePanelLocation
{
    /// <summary>
    /// Illumination 1 panel.
    /// </summary>
    Illumination1,

    /// <summary>
    /// Illumination 2 panel.
    /// </summary>
    Illumination2
}
