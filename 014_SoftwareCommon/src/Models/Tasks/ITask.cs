namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// A unit of work run by the TaskOrchestrator (image reads and writes, for instance).
/// </summary>
public interface ITask
{
    Guid Id { get; }

    TaskResult Execute(CancellationToken cancellationToken);
}
