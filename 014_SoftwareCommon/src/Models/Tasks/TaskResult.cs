namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// Outcome of a task: Data holds what it produced (an image's bytes, for instance).
/// </summary>
public record TaskResult(bool IsSuccessful, string? ErrorMessage = null, object? Data = null, bool IsCancelled = false);
