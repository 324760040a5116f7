/*
 * Command that ignores its executor and cancellation token and always returns a successful
 * BaseResponse with no error, time or data.
 */
using MicroscopeCommon.Models.Commands.Executors;

namespace MicroscopeCommon.Models.Commands;

public class PingCommand : ICommand
{
  public required string ComponentName { get; init; }

  public required string CommandName { get; init; }

  public IResponse Apply(ICommandExecutor source, CancellationToken ct)
  {
    return new BaseResponse();
  }
}
