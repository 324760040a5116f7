/*
 * Holds the SmarAct MCS stage driver's connection and setup values: network address and port,
 * per-axis hold times (100 each by default), the controller, per-axis reverse-reference flags and
 * the axis referencing order.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Math;

namespace StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Models;

internal class SmarActMCSStageXYZDriverSettings : BaseDriverSettings<SmarActMCSStageXYZDriver>
{
    public required string IPAddress { get; init; }

    public required int Port { get; init; }

    [DefaultValue(new[] { 100, 100, 100 })]
    public Vector3I HoldTimes { get; init; } = (Vector3I)(100, 100, 100);

    public required string Controller { get; init; }

    public required IImmutableList<bool> ReverseRefDirection { get; init; }
    
    public required string ReferenceOrder { get; init; }
}
