/*
 * Runs a device's driver on one dedicated thread. Callers queue one task at a time, and the thread
 * executes it, records the outcome as a DeviceTaskState and derives DeviceStatus from the driver's
 * connection state. A task slot guarded by ObjectLock and several events coordinates callers and
 * the thread: asynchronous callers return at once, and synchronous ones block until the thread
 * hands over the final state. Between tasks, while Ready, the thread polls the driver through
 * Update about every half second.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.AppState;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Serializers.Settings.UserSettings;
using ICommand = MicroscopeCommon.Models.Commands.ICommand;

namespace MicroscopeCommon.Services.Devices
{
    public abstract partial class BaseDevice<D> : ModifiableObject, IDevice where D : IDeviceDriver
    {
        // Internal constants
        private const int ThreadTerminationTimeoutMS = 1000;
        /// <summary>
        /// Longest the device thread sleeps between checks, which also bounds how late a periodic
        /// update can start.
        /// </summary>
        private const int ThreadSleepTimeMS = 100;
        /// <summary>
        /// Seconds between periodic driver updates.
        /// </summary>
        private const double UpdateInterval = 0.5;
        // Private fields
        private readonly ManualResetEventSlim _stopEvent = new(false);
        /// <summary>
        /// Set means no task is in flight. Invoke claims the single task slot by resetting it under
        /// ObjectLock. The device thread sets it again when the task is done, or, for synchronous
        /// tasks, the caller sets it after reading the result.
        /// </summary>
        private readonly ManualResetEventSlim _taskCompletedEvent = new(true);
        /// <summary>
        /// Used only for synchronous tasks: the thread sets it after storing _finishedTaskState,
        /// and the waiting caller resets it.
        /// </summary>
        private readonly ManualResetEventSlim _taskFinishedEvent = new(false);
        private bool _pendingTaskSynchronous;
        private DeviceTaskState? _finishedTaskState;
        /// <summary>
        /// Set by Invoke once a task is stored in the pending fields; it wakes the device thread,
        /// which resets it under ObjectLock when it takes the task.
        /// </summary>
        private readonly ManualResetEventSlim _taskPendingEvent = new(false);
        private Thread? _deviceThread;
        private Func<string?>? _pendingTask;
        private string? _pendingTaskName;
        private IImmutableList<DeviceStatus>? _pendingTaskSupportedStatus;
        private bool _isDisposed;
        private DeviceStatus _deviceStatus;
        private DeviceTaskState _deviceTaskState = new(DeviceTaskStatus.Success, "Load");

        // Public properties
        public string Name { get; private set; }
        public MicroscopeAppServices Services { get; private set; }
        public DeviceStatus DeviceStatus { get => GetProperty(ref _deviceStatus); private set => SetProperty(ref _deviceStatus, value); }
        public DeviceTaskState DeviceTaskState { get => GetProperty(ref _deviceTaskState); private set => SetProperty(ref _deviceTaskState, value); }
        public virtual IImmutableList<Type> CommandsType => [typeof(Commands.ConnectCommand), typeof(Commands.DisconnectCommand), typeof(Commands.PingCommand), typeof(Commands.WaitReadyCommand)];

        // Protected properties
        protected abstract IImmutableList<Type> DriversType { get; }
        protected D Driver { get; private set; }

        // Abstract properties
        public abstract bool HasPendingChanges { get; }

        // Abstract methods
        public abstract string? SaveUserSettings(string directory);

        public abstract void FreezeUserSettings();

        public abstract void UnfreezeUserSettings();

        // Public methods
        public virtual string? Initialize(string name, MicroscopeAppServices services)
        {
            Name = name;
            Services = services;

            // Get config
            string? result = services.SettingsManager.GetDriverType(name, out string driverTypeName);

            if (result != null)
            {
                return $"Could not get driver type for component {name}. {result}";
            }

            // Matches the configured name against each candidate's short name, so a configured
            // Camera matches a type CameraDriver; the first match wins.
            Type? driverType = DriversType.FirstOrDefault(t => DriverUtils.GetDriverTypeName(t) == driverTypeName);

            if (driverType == null)
            {
                return $"Unknown driver type '{driverTypeName}'.";
            }

            // The driver type needs a public parameterless constructor, and the cast fails if a
            // listed type is not a D.
            Driver = (D)Activator.CreateInstance(driverType)!;

            return Driver.Initialize(name, services) is { } result1 ? $"Could not initialize driver for component {name}. {result1}" : null;
        }

        public void StartDeviceThread()
        {
            // Check if the device is disposed to get consistent behavior
            lock (ObjectLock)
            {
                // The disposed flag is read under ObjectLock, as Dispose writes it; a device
                // already disposed gets no thread.
                if (_isDisposed) return; // Do nothing if disposed
            }

            if (_deviceThread != null)
            {
                throw new InvalidOperationException("Device thread is already started.");
            }

            // One thread per device, named after it and run at above-normal priority.
            _deviceThread = new Thread(Run)
            {
                Name = "DeviceThread-" + Name,
                Priority = ThreadPriority.AboveNormal
            };

            _deviceThread.Start();
        }

        public virtual void Dispose()
        {
            lock (ObjectLock)
            {
                _isDisposed = true;
            }

            // A device whose thread never started has nothing to stop, so Dispose ends after
            // marking it disposed.
            if (_deviceThread == null)
            {
                return;
            }

            // Disconnect is called while the thread still runs; the stop signal follows, and the
            // join waits at most one second, only logging if the thread outlives it.
            Disconnect();

            // Signal the thread to stop
            _stopEvent.Set();

            // Wait for the thread to finish
            bool exited = _deviceThread.Join(ThreadTerminationTimeoutMS);

            if (!exited)
            {
                Services.LogManager.Debug("Device thread of '" + Name + "' did not terminate in time.");
            }
        }

        // Protected methods
        protected virtual string? DisconnectTask() => Driver.Disconnect();

        protected virtual string? ConnectTask() => Driver.Connect();

        protected virtual string? Update() => Driver.Update();

        /// <summary>
        /// Claims the single task slot and hands the task to the device thread. Returns a busy
        /// error if the slot stays taken past the timeout, an empty result for an asynchronous
        /// call, or the finished task's error and time for a synchronous call.
        /// </summary>
        private DeviceTaskResult Invoke(Func<string?> task, string taskName, IImmutableList<DeviceStatus> supportedStatus, int timeout, bool synchronous)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (taskName == null)
            {
                throw new ArgumentNullException(nameof(taskName));
            }

            if (supportedStatus == null)
            {
                throw new ArgumentNullException(nameof(supportedStatus));
            }

            // If another caller takes the slot after a wait succeeds, the loop tries again and
            // waits the full timeout anew, so the total wait can exceed timeout.
            while (true)
            {
                lock (ObjectLock)
                {
                    // Storing the task, resetting the completed event and setting the pending
                    // event happen under one lock, so two callers cannot both claim a free slot.
                    if (_taskCompletedEvent.IsSet)
                    {
                        _pendingTask = task;
                        _pendingTaskName = taskName;
                        _pendingTaskSupportedStatus = supportedStatus;
                        _pendingTaskSynchronous = synchronous;
                        _taskCompletedEvent.Reset();
                        _taskPendingEvent.Set();
                        break;
                    }
                }

                if (!_taskCompletedEvent.Wait(timeout))
                {
                    return new DeviceTaskResult("The device is busy executing another task.");
                }
            }

            if (synchronous)
            {
                // Waits with no time limit for the thread to finish this task.
                _taskFinishedEvent.Wait();
                // The device thread stores the final state before it sets the finished event, and
                // the slot stays claimed until this read is done, so it sees that task's result.
                DeviceTaskState finishedState = _finishedTaskState!;
                _taskFinishedEvent.Reset();
                _taskCompletedEvent.Set();
                return new DeviceTaskResult(finishedState.Error, finishedState.ExecutionTime);
            }

            // No error and no time here; the outcome appears later in DeviceTaskState.
            return new DeviceTaskResult();
        }

        private void Run()
        {
            long lastUpdate = Stopwatch.GetTimestamp();

            WaitHandle[] waitHandles =
            [
                _stopEvent.WaitHandle,
                _taskPendingEvent.WaitHandle
            ];

            while (true)
            {
                // Returns on stop, on a pending task, or after 100 ms, so the loop also runs on
                // idle ticks for periodic updates.
                WaitHandle.WaitAny(waitHandles, ThreadSleepTimeMS); // Just wait for the requested amount of time.

                // Check for stop event
                if (_stopEvent.IsSet)
                {
                    // Stop is checked first, so a task pending at the same moment is not run.
                    return;
                }

                // Handle pending operations
                if (_taskPendingEvent.IsSet)
                {
                    Func<string?> task;
                    string taskName;
                    IImmutableList<DeviceStatus> supportedStatus;
                    bool synchronous;

                    // Get the pending operation and clear the properties and resetting the flag that must be reset inside the lock
                    lock (ObjectLock)
                    {
                        // Taking the task and resetting the pending event under the lock pairs
                        // with Invoke, which stores them under the same lock.
                        task = _pendingTask!;
                        taskName = _pendingTaskName!;
                        supportedStatus = _pendingTaskSupportedStatus!;
                        synchronous = _pendingTaskSynchronous;

                        _pendingTask = null;
                        _pendingTaskName = null;
                        _pendingTaskSupportedStatus = null;

                        _taskPendingEvent.Reset();
                    }

                    // A task not allowed in the current status is recorded as an Error state
                    // without running, and DeviceStatus stays as it was; for example a task
                    // allowing only Ready, sent while Disconnected, ends with the disconnected
                    // message.
                    if (!supportedStatus.Contains(DeviceStatus))
                    {
                        string errorMessage = DeviceStatus is { } deviceStatus && deviceStatus == DeviceStatus.Disconnected
                            ? "The device is disconnected."
                            : "The device is in a state that does not supports execution of this task.";

                        DeviceTaskState = new DeviceTaskState(DeviceTaskStatus.Error, taskName, null, errorMessage);
                    }
                    else
                    {
                        // Busy lasts while the task runs; afterwards the driver's connection
                        // state, not the task outcome, decides between Ready and Disconnected.
                        DeviceStatus = DeviceStatus.Busy;
                        DeviceTaskState = new DeviceTaskState(DeviceTaskStatus.Running, taskName);

                        long start = Stopwatch.GetTimestamp();

                        string? error;

                        try
                        {
                            error = task();
                        }
                        catch (Exception ex)
                        {
                            // A task's exception becomes its error message, so the thread keeps
                            // running and the slot is still released.
                            error = ex.Message;
                        }

                        // Ticks to milliseconds: at 10,000,000 ticks per second, 2,500,000 elapsed
                        // ticks give 250 ms.
                        double executionTime = (double)(Stopwatch.GetTimestamp() - start) / Stopwatch.Frequency * 1000;

                        UpdateStatusFromDriver();

                        DeviceTaskState = new DeviceTaskState(error == null ? DeviceTaskStatus.Success : DeviceTaskStatus.Error, taskName, executionTime, error);
                    }

                    // Now it is safe to set the completed event, or hand a synchronous caller its
                    // state before a later update can replace it.
                    if (synchronous)
                    {
                        // The completed event stays reset here; Invoke sets it after reading this
                        // state.
                        _finishedTaskState = DeviceTaskState;
                        _taskFinishedEvent.Set();
                    }
                    else
                    {
                        _taskCompletedEvent.Set();
                    }
                }

                // Updates run only while Ready, and since they run on this thread they never
                // overlap a task; when idle the 100 ms wake-up gives a gap of about 0.5 to 0.6 s.
                if (DeviceStatus == DeviceStatus.Ready && (double)(Stopwatch.GetTimestamp() - lastUpdate) / Stopwatch.Frequency > UpdateInterval)
                {
                    // The timestamp is taken before Update, so the interval counts from one
                    // update's start to the next.
                    lastUpdate = Stopwatch.GetTimestamp();

                    string? error;

                    try
                    {
                        error = Update();
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }

                    UpdateStatusFromDriver();

                    if (error != null)
                    {
                        // An update error that leaves the driver connected is only logged; a lost
                        // connection is also recorded as a failed Update task.
                        if (!Driver.IsConnected)
                        {
                            // This will update the device status to disconnected
                            DeviceTaskState = new DeviceTaskState(DeviceTaskStatus.Error, "Update", null, error);
                        }
                    }

                    if (error != null)
                    {
                        Services.LogManager.Warn("Error occurred while updating. " + error);
                    }
                }
            }
        }

        /// <summary>
        /// Ready when the driver is connected, otherwise Disconnected. DisconnectTask runs for
        /// cleanup only on the move into Disconnected, with its result and any exception ignored;
        /// later calls while already disconnected skip it.
        /// </summary>
        private void UpdateStatusFromDriver()
        {
            // Update the status depending on the driver state
            if (Driver.IsConnected)
            {
                DeviceStatus = DeviceStatus.Ready;
            }
            else
            {
                // Some cleanup tasks from device to driver
                if (DeviceStatus != DeviceStatus.Disconnected)
                {
                    try
                    {
                        DisconnectTask();
                    }
                    catch (Exception)
                    {
                        // The result is ignored here.
                    }
                }

                DeviceStatus = DeviceStatus.Disconnected;
            }
        }

        // Commands

        /// <summary>
        /// Checks if the device is connected and responsive.
        /// </summary>
        public DeviceTaskResult Ping() => InvokeTask(PingTask, nameof(Ping));

        private string? PingTask() => Driver.Ping();

        public DeviceTaskResult WaitReady(int timeout = Timeout.Infinite)
        {
            // Waits until no task holds the slot, then judges the latest status and task state; a
            // Disconnected status wins even over a successful task.
            if (!_taskCompletedEvent.Wait(timeout))
            {
                return new DeviceTaskResult("Device was not ready within the specified timeout.");
            }

            DeviceStatus status = DeviceStatus;
            DeviceTaskState state = DeviceTaskState;

            if (status == DeviceStatus.Ready && state.Status == DeviceTaskStatus.Success)
            {
                return new DeviceTaskResult();
            }

            if (status == DeviceStatus.Disconnected)
            {
                return new DeviceTaskResult("Device is disconnected.");
            }

            if (state.Status == DeviceTaskStatus.Error)
            {
                // Error is non-null here because DeviceTaskState requires a message for every
                // Error state.
                return new DeviceTaskResult(state.Error!);
            }

            // Reached for any other combination, such as a Busy status or a Running task state.
            throw new Exception("Device is busy even if device ready was signaled.");
        }

        public IResponse Execute(ICommand command, CancellationToken ct = default)
        {
            return command.Apply(this, ct);
        }

        public void ResetExecutor() { }
    }

    public record DeviceTaskResult(string? Error = null, double? ExecutionTime = null);

    public class DeviceTaskState
    {
        /// <summary>
        /// Error is non-null exactly when the status is Error; a null task name or a mismatch
        /// throws.
        /// </summary>
        public DeviceTaskState(DeviceTaskStatus taskStatus, string taskName, double? executionTime = null, string? error = null)
        {
            if (taskName == null)
            {
                throw new ArgumentNullException(nameof(taskName));
            }

            if (taskStatus == DeviceTaskStatus.Error && error == null)
            {
                throw new ArgumentNullException(nameof(error), "Error message cannot be null if status is Error");
            }

            if (taskStatus != DeviceTaskStatus.Error && error != null)
            {
                throw new ArgumentException("Error message can only have non-null value if status is not Error", nameof(error));
            }

            Status = taskStatus;
            TaskName = taskName;
            Error = error;
            ExecutionTime = executionTime;
        }

        public string TaskName { get; }
        public DeviceTaskStatus Status { get; }
        public double? ExecutionTime { get; }
        public string? Error { get; }        // Exists only for error state!

        /// <summary>
        /// Task name plus rounded time, so Move at 12.6 ms gives Move (13 ms); Math.Round rounds
        /// 12.5 to even, giving 12. Without a time it is just the name.
        /// </summary>
        public string Label => $"{TaskName}{(ExecutionTime is { } time ? $" ({Math.Round(time)} ms)" : "")}";
    }
}
