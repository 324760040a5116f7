/*
 * Base executor that lists no command types and runs a command by passing itself to the command's
 * Apply.
 */
using System.Collections.Immutable;

namespace MicroscopeCommon.Models.Commands.Executors;

public abstract class BaseCommandExecutor : ICommandExecutor
{
  public virtual IImmutableList<Type> CommandsType => ImmutableList.Create<Type>();

  public IResponse Execute(ICommand command, CancellationToken ct = default)
  {
    return command.Apply(this, ct);
  }

  /// <summary>
  /// Does nothing unless a subclass overrides it.
  /// </summary>
  public virtual void ResetExecutor()
  {
  }
}
