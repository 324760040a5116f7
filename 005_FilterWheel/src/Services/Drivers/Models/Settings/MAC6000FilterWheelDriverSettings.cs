/*
 * Settings for the MAC6000 driver: a network address and a filter wheel number, both required.
 */
using MicroscopeCommon.Models.Settings;

namespace FilterWheel.Services.Drivers.Models.Settings;

internal class MAC6000FilterWheelDriverSettings : BaseDriverSettings<MAC6000FilterWheelDriver>
{
    public required string IPAddress { get; init; }
    
    public required int FilterWheel { get; init; }
}
