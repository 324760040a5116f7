/*
 * Result of a command: success, error text, timing and raw data.
 */
namespace MicroscopeCommon.Models.Commands;

public interface IResponse
{
  bool Success { get; }

  string? ErrorMessage { get; }

  double? Time { get; }

  byte[]? Data { get; }
}
