/*
 * Configuration for the serial driver. It lists the VIDs, PIDs and serial-number prefixes used to
 * detect the port unless COM names it, and the baud rate. It holds the overall read deadline in
 * milliseconds per command and the move command built as prefix, position and suffix, confirmed by
 * a response text. It also says whether the device echoes commands.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;

namespace FilterWheel.Services.Drivers.Models.Settings;

internal class SerialFilterWheelDriverSettings : BaseDriverSettings<SerialFilterWheelDriver>
{
    public required IImmutableList<string> VIDs { get; init; }
    
    public required IImmutableList<string> PIDs { get; init; }
    
    public required IImmutableList<string> SNs { get; init; }
    
    [DefaultValue(null)]
    public string? COM { get; set; }
    
    public required int BaudRate { get; init; }
    
    public required int ReadTimeout { get; init; }

    public required string MoveCommandPrefix { get; init; }
    
    public required string MoveCommandSuffix { get; init; }
    
    public required string MoveCommandResponse { get; init; }
    
    public required string GetPositionCommand { get; init; }
    
    public required bool Echo { get; init; }
}
