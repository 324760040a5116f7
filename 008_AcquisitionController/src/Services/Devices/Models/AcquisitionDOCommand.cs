/*
 * Two records: a duration-and-value pair, and per-objective settings carrying two tilt factors.
 */
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;

namespace AcquisitionController.Services.Devices.Models;
public record AcquisitionDOCommand( int Duration, bool Value );

public record AcquisitionControllerDeviceObjectiveSettings : IObjectiveSettings
{
    /// <summary>
    /// DefaultValue is metadata only; an unset double is zero anyway.
    /// </summary>
    [DefaultValue( 0 )]
    public double Illumin1TiltFactor { get; init; }

    [DefaultValue( 0 )]
    public double Illumin2TiltFactor { get; init; }
}
