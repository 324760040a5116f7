/*
 * Executor for server-level commands. The component sets the executor map and controller before
 * the server starts. CommandsType appends the five system command types to the base list, and the
 * server turns them into ("System", name) lookup keys.
 */
using System.Collections.Immutable;

using JsonCommandServer.Models.Commands;

using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services.Devices;

using TimeLapseController;

namespace JsonCommandServer.Services;

public class SystemCommandExecutor : BaseCommandExecutor
{
    public IImmutableDictionary<string, ICommandExecutor> CommandExecutors { get; set; }

    public TimeLapseControllerComponent TimeLapseControllerComponent { get; set; }

    public override IImmutableList<Type> CommandsType => base.CommandsType.AddRange([
        typeof(AuthenticateCommand),
        typeof(GetComponentListCommand),
        typeof(GetComponentTypeCommand),
        typeof(PingCommand),
        typeof(SaveAllSettingsCommand),
    ]);
}
