using MicroscopeCommon.Services.Drivers;

namespace IlluminationModule.Services.Drivers;

/// <summary>
/// The device driver to illumination module.
/// </summary>
public interface IIlluminationModuleDriver : IDeviceDriver
{
    /// <summary>
    /// Set the branch, and the position.
    /// </summary>
    string Set(int branch, double translX, double rotX, double translY, double translZ, double rotZ);
}
