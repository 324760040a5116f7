/*
 * Carries a command's outcome: a success flag, an optional error message, an optional execution
 * time and an optional byte payload, built from an error, a time or a device task result.
 */
using MicroscopeCommon.Services.Devices;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace MicroscopeCommon.Models.Commands;

public record BaseResponse : IResponse
{
  public BaseResponse(string? errorMessage = null)
  {
    // Success depends only on whether an error message was passed, so new BaseResponse() is a
    // success.
    Success = errorMessage == null;
    ErrorMessage = errorMessage;
    Time = null;
  }

  public BaseResponse(double? time)
  {
    Success = true;
    ErrorMessage = null;
    Time = time;
  }

  public BaseResponse(DeviceTaskResult result)
  {
    Success = result.Error == null;
    ErrorMessage = result.Error;
    Time = result.ExecutionTime;
  }

  public bool Success { get; }

  /// <summary>
  /// ErrorMessage and Time are always written to JSON, even when null, while Data is always left
  /// out.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.Never)] public string? ErrorMessage { get; }

  [JsonIgnore(Condition = JsonIgnoreCondition.Never)] public double? Time { get; }

  [JsonIgnore] [DefaultValue(null)] public byte[]? Data { get; init; }
}
