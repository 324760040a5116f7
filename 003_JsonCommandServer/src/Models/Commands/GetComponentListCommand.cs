/*
 * Answers a request for the list of executors. It walks the system executor's map and returns two
 * parallel lists: the registered names, and a type label taken from each executor's class name.
 */
using JsonCommandServer.Services;

using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;

namespace JsonCommandServer.Models.Commands;

internal class GetComponentListCommand : BaseCommand<SystemCommandExecutor>
{
    private const string DeviceSuffix = "Device";
    private const string ComponentSuffix = "Component";

    public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
    {
        var componentNames = new List<string>();
        var componentTypes = new List<string>();

        foreach ((var name, var executor) in source.CommandExecutors)
        {
            componentNames.Add(name);
            switch (executor)
            {
                // Device is tested before component, so a type that matches both loses the
                // "Device" suffix. The slice drops as many trailing characters as the suffix has;
                // for example, "StageDevice" becomes "Stage".
                case IDevice:
                    {
                        var typeName = executor.GetType().Name;
                        componentTypes.Add(typeName[..^DeviceSuffix.Length]);
                        break;
                    }
                case IComponent:
                    {
                        var typeName = executor.GetType().Name;
                        componentTypes.Add(typeName[..^ComponentSuffix.Length]);
                        break;
                    }
                // Executors that are neither devices nor components keep their full class name.
                default:
                    componentTypes.Add(executor.GetType().Name);
                    break;
            }
        }

        return new GetComponentListResponse { ComponentNames = componentNames, ComponentTypes = componentTypes };
    }
}

internal record GetComponentListResponse : BaseResponse
{
    public required List<string> ComponentNames { get; init; }

    public required List<string> ComponentTypes { get; init; }
}
