/*
 * A command names its component and itself, and acts on an executor through Apply.
 */
using MicroscopeCommon.Models.Commands.Executors;

namespace MicroscopeCommon.Models.Commands;

public interface ICommand
{
  string ComponentName { get; }

  string CommandName { get; }

  IResponse Apply(ICommandExecutor source, CancellationToken ct = default);
}
