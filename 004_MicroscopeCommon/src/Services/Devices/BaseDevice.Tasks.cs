using System;
using System.Collections.Immutable;
using System.Threading;

namespace MicroscopeCommon.Services.Devices
{
    /// <summary>
    /// Options of a device task. Only None is used.
    /// </summary>
    [Flags]
    public enum DeviceTaskOptions
    {
        None = 0
    }

    public abstract partial class BaseDevice<D>
    {
        /// <summary>
        /// Tasks run by default only while Ready. A task can be claimed only when none is in
        /// flight, so the status is then Ready or Disconnected.
        /// </summary>
        private static readonly IImmutableList<DeviceStatus> ReadyStatus = [DeviceStatus.Ready];

        // Public methods
        public DeviceTaskResult Connect() => InvokeTask(ConnectTask, nameof(Connect), [DeviceStatus.Disconnected]);

        public DeviceTaskResult BeginConnect() => BeginInvokeTask(ConnectTask, nameof(Connect), [DeviceStatus.Disconnected]);

        public DeviceTaskResult Disconnect() => InvokeTask(DisconnectTask, nameof(Disconnect));

        public DeviceTaskResult BeginDisconnect() => BeginInvokeTask(DisconnectTask, nameof(Disconnect));

        // Protected methods

        /// <summary>
        /// True while a task is queued or running on the device thread.
        /// </summary>
        protected bool IsTaskRunning => !_taskCompletedEvent.IsSet;

        /// <summary>
        /// Runs the task on the device thread and waits for its result.
        /// </summary>
        protected DeviceTaskResult InvokeTask(Func<string?> task, string taskName, IImmutableList<DeviceStatus>? supportedStatus = null, DeviceTaskOptions options = DeviceTaskOptions.None)
            => Invoke(task, taskName, supportedStatus ?? ReadyStatus, Timeout.Infinite, true);

        /// <summary>
        /// Queues the task on the device thread and returns at once.
        /// </summary>
        protected DeviceTaskResult BeginInvokeTask(Func<string?> task, string taskName, IImmutableList<DeviceStatus>? supportedStatus = null, DeviceTaskOptions options = DeviceTaskOptions.None)
            => Invoke(task, taskName, supportedStatus ?? ReadyStatus, Timeout.Infinite, false);
    }
}
