/*
 * Exposes the command executor that an object holds, for callers that need it.
 */
namespace MicroscopeCommon.Models.Commands.Executors;

public interface ICommandExecutorOwner
{
  ICommandExecutor CommandExecutor { get; }
}
