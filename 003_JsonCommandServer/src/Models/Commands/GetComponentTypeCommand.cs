/*
 * Reports what kind of thing a named component is. The name is looked up in the executor's
 * CommandExecutors map, and the runtime type name of the match is returned with a suffix length
 * cut off its end. An unknown name gives a response with only an error message.
 */
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using JsonCommandServer.Services;
using System.Diagnostics.CodeAnalysis;

namespace JsonCommandServer.Models.Commands;

/// <summary>
/// Requests name of a type of a given component (e.g. Camera, Laser, Shutter)
/// </summary>
internal class GetComponentTypeCommand : BaseCommand<SystemCommandExecutor>
{
    private const string DeviceSuffix = "Device";
    private const string ComponentSuffix = "Component";

    public required string QueryComponentName { get; init; }

    public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
    {
        if (!source.CommandExecutors.TryGetValue(this.QueryComponentName, out var component))
        {
            return new GetComponentTypeResponse($"Component with name '{this.QueryComponentName}' does not exist in the system.");
        }

        // The device branch is tested first, so an object that is both IDevice and IComponent
        // loses six characters. For example, LaserDevice becomes Laser, and a ShutterComponent
        // type loses nine characters to give Shutter.
        string? typeName = component switch
        {
            IDevice device => device.GetType().Name[..^DeviceSuffix.Length],
            IComponent component1 => component1.GetType().Name[..^ComponentSuffix.Length],
            _ => component.GetType().Name,
        };

        return new GetComponentTypeResponse { ComponentType = typeName };
    }
}

/// <summary>
/// Serializable response for <see cref="GetComponentTypeCommand"/>.
/// </summary>
internal record GetComponentTypeResponse : BaseResponse
{
    [SetsRequiredMembers]
    public GetComponentTypeResponse(string? error = null)
        : base(error)
    {
        // Error responses leave ComponentType null.
        this.ComponentType = null;
    }

    public required string? ComponentType { get; init; }
};
