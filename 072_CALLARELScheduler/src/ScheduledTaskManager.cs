using NLog;
using CALLAREL.Scheduler.Models.Tasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CALLAREL.Scheduler
{
    /// <summary>
    /// This is a simplified and lighter weight version of QuartzDotNet designed specifically to invoke the methods of an
    /// IScheduledTasks interface on a preset
    /// time schedule.
    /// This simplified and lighter weight version provides:
    ///     1. Light weight invokation of methods on a scheduled basis 
    ///     2. Helpful scheduling syntax
    ///     3. Logging of each registered task and of errors raised while it executes.
    /// </summary>
    public class ScheduledTaskManager : IDisposable
    {
        #region Properties
        // Initialized in constructor
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private bool _disposed = false;

        // Initialized in Initialize method
        private ConcurrentDictionary<string, IScheduledTask> _tasks;
        private ConcurrentDictionary<string, System.Threading.Timer> _timers;

        /// <summary>
        /// The target (Node or Manager)
        /// </summary>
        public string Target { get; }

        /// <summary>
        /// Determines if the manager is currently running.
        /// </summary>
        public bool IsRunning { get; private set; } = false;
        #endregion

        #region Ctor
        /// <summary>
        /// Replaces both dictionaries, so calling this again drops existing timers without
        /// disposing them. Tasks with a duplicate Name are ignored after the first.
        /// </summary>
        public void Initialize(IEnumerable<IScheduledTask> tasks)
        {
            // Process the tasks
            _tasks = new ConcurrentDictionary<string, IScheduledTask>();
            _timers = new ConcurrentDictionary<string, System.Threading.Timer>();

            // Add every resolved registered IScheduledTask.
            foreach (var task in tasks)
                _tasks.TryAdd(task.Name, task);
        }
        #endregion

        #region Run Task Methods
        /// <summary>
        /// Starts one timer per registered task.
        /// </summary>
        public void Start()
        {
            // Calling Start twice would create a second timer per task, so repeat calls return
            // early. Initialize must run first or _tasks is null.
            if (IsRunning)
                return;

            _logger.Trace("Starting the task manager and initializing tasks...");

            // Initialize all tasks and start them on individual timers
            foreach (var tasks in _tasks.Values)
                StartTask(tasks);

            // Mark the service as running with the task scheduler
            IsRunning = true;

            _logger.Trace("Task manager started successfully!");
        }

        /// <summary>
        /// Disposing each timer stops future callbacks, but a callback already running finishes on
        /// its own.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
                return;

            _logger.Trace("Stoping the task manager...");

            // Loop through every registered timer
            foreach (var timer in _timers.Values)
            {
                // Stop it from repeating (disposing it does that) 
                timer.Dispose();
            }

            // Drop their references
            _timers.Clear();

            // Mark it as no longer running.
            IsRunning = false;

            _logger.Trace("Task manager stopped successfully!");
        }

        /// <summary>
        /// Runs are timer-driven; the state check in RunTask does not apply here, so a long run can
        /// overlap the next tick.
        /// </summary>
        private void StartTask(IScheduledTask task)
        {
            //determine dueTime param for task timer
            var dueTime = task.ScheduledTime.GetStartTime();

            // dueTime is logged so the first run can be checked against ScheduledTime; later runs
            // repeat every task.Interval.
            _logger.Info($"Registered task: {task.GetType().Name}. "
                    + $"Scheduled Time: {task.ScheduledTime}. "
                    + $"Interval: {task.Interval}. "
                    + $"Start Time: {dueTime}");

            // Register the task and start it up.
            System.Threading.Timer threadingTimer = new System.Threading.Timer(
                new TimerCallback(x =>
                {
                    try
                    {
                        // Exceptions are caught here because an exception escaping a
                        // System.Threading.Timer callback on a pool thread would end the process;
                        // failures are only logged and the timer keeps firing.
                        task.Run();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Error when executing task {task.GetType().Name}");
                    }
                }), null, dueTime, task.Interval);

            // Keyed by task name like _tasks; if two tasks share a name, TryAdd drops the second
            // timer's reference, so Stop cannot dispose it.
            _timers.TryAdd(task.Name, threadingTimer);
        }

        /// <summary>
        /// Runs a given task by its name
        /// </summary>
        public void RunTask(string name)
        {
            // Get it first
            if (!_tasks.TryGetValue(name, out var task))
            {
                // Dictionary lookups use the default string comparer, so names must match exactly
                // in case.
                _logger.Warn($"Could not find task with name {name} and thus cannot invoke it at this time. Task names are case sensitive.");
                return;
            }

            // If it is errored, it will not be run, that's a bad state.
            if (task.State == ScheduledTaskState.Error)
                _logger.Warn($"Task {name} currently in an Error state and cannot be run. Check the logs for details.");

            // If it is running, log a warning since a task cannot be run until it has finished running.
            else if (task.State == ScheduledTaskState.Running)
                _logger.Warn($"Task {name} is already running. You must wait for the task to stop prior to running it.");

            // Run the task!
            else task.Run();
        }

        #endregion

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Stop runs before the references are nulled, because it needs _timers to dispose the live
        /// timers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // Close off stop things
                Stop();

                _logger.Info("Disposing of Scheduled Task Manager");
            }

            // After this, Start, Stop and RunTask would hit null dictionaries, so the manager is
            // not usable after disposal.
            _tasks = null;
            _timers = null;

            _disposed = true;
        }
        #endregion
    }
}
