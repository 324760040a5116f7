/*
 * Settings for the software stage driver; Delay is its simulated latency in milliseconds.
 */
using MicroscopeCommon.Models.Settings;

namespace StageXYZ.Services.Drivers.SoftwareStageXYZDriver
{
    class SoftwareStageXYZDriverSettings : BaseDriverSettings<SoftwareStageXYZDriver>
    {
        public required int Delay { get; init; }
    }
}
