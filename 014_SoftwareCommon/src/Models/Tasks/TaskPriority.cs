namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// Pending tasks of higher priority run first.
/// </summary>
public enum TaskPriority
{
    Low,
    Normal,
    High
}
