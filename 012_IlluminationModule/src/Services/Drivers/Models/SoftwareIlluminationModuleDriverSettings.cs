/*
 * Settings for the software illumination driver: how many branches are valid, and a delay in
 * milliseconds that the driver sleeps before most operations.
 */
using MicroscopeCommon.Models.Settings;

namespace IlluminationModule.Services.Drivers.Models
{
    internal class SoftwareIlluminationModuleDriverSettings : BaseDriverSettings<SoftwareIlluminationModuleDriver>
    {
        public required int BranchCount { get; init; }
        public required int Delay { get; init; }
    }
}
