using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator;

/// <summary>
/// Runs pending tasks on the thread pool, higher priority first and in order of arrival within a
/// priority. A task is known by its Id from AddPendingTask until ReleaseTask.
/// </summary>
public class TaskOrchestrator : IDisposable
{
    private readonly object _lock = new();
    private readonly PriorityQueue<Entry, (int Priority, long Order)> _pending = new();
    private readonly Dictionary<Guid, Entry> _tasks = [];
    private long _order;

    public TaskOrchestrator(MemoryManager.MemoryManager memoryManager)
    {
    }

    public void AddPendingTask(ITask task, string name, TaskPriority priority)
    {
        lock (_lock)
        {
            var entry = new Entry(task);
            _tasks[task.Id] = entry;
            _pending.Enqueue(entry, (-(int)priority, _order++));
        }

        // Each work item runs whichever pending task comes first when it starts.
        ThreadPool.QueueUserWorkItem(_ => RunNext());
    }

    /// <summary>
    /// Waits up to timeoutMs (-1: no limit) for the task's result. A cancelled wait gives a
    /// cancelled result; the task goes on until it is released.
    /// </summary>
    public TaskResult WaitForTask(Guid taskId, int timeoutMs, CancellationToken cancellationToken)
    {
        Entry? entry;
        lock (_lock)
        {
            if (!_tasks.TryGetValue(taskId, out entry)) return new TaskResult(false, $"Task {taskId} is not pending.");
        }

        try
        {
            return entry.Result.Task.Wait(timeoutMs, cancellationToken)
                ? entry.Result.Task.Result
                : new TaskResult(false, $"Task {taskId} did not end within {timeoutMs} ms.");
        }
        catch (OperationCanceledException)
        {
            return new TaskResult(false, IsCancelled: true);
        }
    }

    /// <summary>
    /// Forgets the task and its result; a task not yet ended is cancelled.
    /// </summary>
    public void ReleaseTask(Guid taskId, string name)
    {
        Entry? entry;
        lock (_lock)
        {
            if (!_tasks.Remove(taskId, out entry)) return;
        }

        entry.Cancellation.Cancel();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var entry in _tasks.Values) entry.Cancellation.Cancel();
            _tasks.Clear();
        }
    }

    private void RunNext()
    {
        Entry? entry;
        lock (_lock)
        {
            if (!_pending.TryDequeue(out entry, out _)) return;
        }

        entry.Run();
    }

    private class Entry(ITask task)
    {
        public CancellationTokenSource Cancellation { get; } = new();

        public TaskCompletionSource<TaskResult> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Run()
        {
            TaskResult result;
            try
            {
                Cancellation.Token.ThrowIfCancellationRequested();
                result = task.Execute(Cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                result = new TaskResult(false, IsCancelled: true);
            }
            catch (Exception ex)
            {
                result = new TaskResult(false, ex.Message);
            }

            Result.SetResult(result);
        }
    }
}
