/*
 * Driver calls return an error message, which the device treats as success when null.
 */
using MicroscopeCommon.Services.Drivers;

namespace FilterWheel.Services.Drivers
{
    public interface IFilterWheelDriver : IDeviceDriver
    {
        string? Move(int position);
        string? GetPosition(out int position);
    }
}
