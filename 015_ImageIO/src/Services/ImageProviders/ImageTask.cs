using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders;

/// <summary>
/// A task that runs the given function: how providers, readers and writers hand their work to
/// the TaskOrchestrator.
/// </summary>
public class ImageTask(Func<CancellationToken, TaskResult> execute) : ITask
{
    public Guid Id { get; } = Guid.NewGuid();

    public TaskResult Execute(CancellationToken cancellationToken) => execute(cancellationToken);
}
