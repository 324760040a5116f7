using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator;

/// <summary>
/// Drains a stream of tasks (an image writer's, for instance) in the background: each task runs
/// through the application's TaskOrchestrator at the given priority, one after another. After a
/// failed task the rest of the stream is consumed without running, and Error tells why.
/// </summary>
public class TaskRunner : IDisposable
{
    private readonly string _name;
    private readonly IAsyncEnumerable<ITask> _tasks;
    private readonly AppServices _services;
    private readonly TaskPriority _priority;
    private readonly CancellationTokenSource _cancellation = new();
    private Task? _run;
    private volatile string? _error;

    public TaskRunner(string name, IAsyncEnumerable<ITask> tasks, AppServices services, TaskPriority priority)
    {
        _name = name;
        _tasks = tasks;
        _services = services;
        _priority = priority;
    }

    /// <summary>
    /// The first failure, null while all tasks succeeded.
    /// </summary>
    public string? Error => _error;

    public void Start()
    {
        _run = Task.Run(() => RunAsync(_cancellation.Token));
    }

    /// <summary>
    /// Waits up to timeoutMs (-1: no limit) for the stream to end; false when it has not ended or
    /// the wait was cancelled.
    /// </summary>
    public bool WaitForCompletion(int timeoutMs, CancellationToken cancellationToken)
    {
        try
        {
            return _run?.Wait(timeoutMs, cancellationToken) ?? true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops draining without waiting.
    /// </summary>
    public void Dispose()
    {
        _cancellation.Cancel();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var orchestrator = _services.TaskOrchestrator;
        try
        {
            await foreach (var task in _tasks.WithCancellation(cancellationToken))
            {
                if (_error != null) continue;

                orchestrator.AddPendingTask(task, _name, _priority);
                try
                {
                    var result = orchestrator.WaitForTask(task.Id, -1, cancellationToken);
                    if (!result.IsSuccessful && !result.IsCancelled) _error = $"{_name} failed: {result.ErrorMessage}";
                }
                finally
                {
                    orchestrator.ReleaseTask(task.Id, _name);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
