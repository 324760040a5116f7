/*
 * Settings base class whose DriverType is the name of driver type D with the word Driver removed.
 */
using MicroscopeCommon.Services.Drivers;
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings
{
    public abstract class BaseDriverSettings<D> : IDriverSettings where D : IDeviceDriver
    {
        public string DriverType => DriverUtils.GetDriverTypeName(typeof(D));
    }
}
