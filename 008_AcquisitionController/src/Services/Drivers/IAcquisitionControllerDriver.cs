/*
 * Declares a device driver contract that adds a single acquisition operation.
 */
using MicroscopeCommon.Services.Drivers;
using AcquisitionController.Services.Devices.Models;

namespace AcquisitionController.Services.Drivers;

public interface IAcquisitionControllerDriver : IDeviceDriver
{
    /// <summary>
    /// Takes the acquisition commands and returns the result as a string.
    /// </summary>
    public string Acquire(AcquisitionCommands commands);
}
