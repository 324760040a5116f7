/*
 * Lists eight calibration actions with fixed integer values 0 to 7, so stored numbers keep their
 * meaning.
 */
namespace EnvironmentControl.UI
{
    /// <summary>
    /// Calibration actions.
    /// </summary>
    public enum CalibrateActions
    {
        CO2Sensor     = 0,
        SetCO2Flow100 = 1,
        SetCO2Flow10  = 2,
        SetCO2Flow1   = 3,
        SetN2Flow100  = 4,
        SetN2Flow10   = 5,
        SetN2Flow1    = 6,
        StopFlow      = 7,
    }
}
