namespace TimeLapseController.Services.SettingsConverters;

/// <summary>
/// Converts the time-lapse controller's acquisition settings to version 3.0.0: as in version
/// 2.2.0.0, with the new version.
/// </summary>
public class AcquisitionSettingsConverterV3_0_0 : AcquisitionSettingsConverterV2_2_0_0
{
    public override Version TargetVersion => new(3, 0, 0);
}
