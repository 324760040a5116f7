/*
 * Lets a command be written against one executor type S: the untyped Apply casts the executor to S
 * and forwards to the typed Apply that subclasses implement.
 */
using MicroscopeCommon.Models.Commands.Executors;

namespace MicroscopeCommon.Models.Commands;

public abstract class BaseCommand <S> : ICommand where S : ICommandExecutor
{
  public required string ComponentName { get; init; }

  public required string CommandName { get; init; }

  public IResponse Apply(ICommandExecutor source, CancellationToken ct)
  {
    S typedSource;
    // An executor that is not an S throws ArgumentException, so the typed Apply never runs with
    // the wrong executor.
    if (source is S)
      typedSource = (S)source;
    else
      throw new ArgumentException("Unexpected command source type.");

    return Apply(typedSource, ct);
  }

  public abstract IResponse Apply(S source, CancellationToken ct);
}
