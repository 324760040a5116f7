/*
 * Settings for the simulated wheel: the number of positions, a sleep in milliseconds added to most
 * calls, and two positions that trigger simulated errors.
 */
using MicroscopeCommon.Models.Settings;

namespace FilterWheel.Services.Drivers.Models.Settings;

internal class SoftwareFilterWheelDriverSettings : BaseDriverSettings<SoftwareFilterWheelDriver>
{
    public required int FilterCount { get; init; }
    
    public required int Delay { get; init; }
    
    public required int CommandErrorPosition { get; init; }
    
    public required int DeviceErrorPosition { get; init; }
}
