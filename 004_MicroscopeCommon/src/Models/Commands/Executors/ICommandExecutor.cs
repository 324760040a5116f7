/*
 * Contract for anything that runs commands, resets itself and lists the command types it accepts.
 */
using System.Collections.Immutable;

namespace MicroscopeCommon.Models.Commands.Executors;

public interface ICommandExecutor
{
  IResponse Execute(ICommand command, CancellationToken ct = default);

  void ResetExecutor();

  IImmutableList<System.Type> CommandsType { get; }
}
