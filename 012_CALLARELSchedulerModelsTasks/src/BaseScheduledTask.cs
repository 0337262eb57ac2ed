/*
 * Gives every scheduled task a shared Run that logs the start, the elapsed time and any failure
 * around the subclass's Run_Internal. The subclass supplies the schedule through Target, Interval
 * and ScheduledTime.
 */
using NLog;
using System;
using System.Diagnostics;

namespace CALLAREL.Scheduler.Models.Tasks
{
    public abstract class BaseScheduledTask : IScheduledTask
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public abstract byte Target { get; }
        public abstract TimeSpan Interval { get; }
        public abstract ScheduledTime ScheduledTime { get; }
        public abstract void Run_Internal();

        public string Name { get; }
        public ScheduledTaskState State { get; protected set; } = ScheduledTaskState.Ready;

        public BaseScheduledTask(string name) => Name = name;

        public void Run()
        {
            if(State == ScheduledTaskState.Running)
            {
                _logger.Warn("Task " + Name + " is already running.");
                return;
            }

            _logger.Info("Starting task: " + Name + "...");
            State = ScheduledTaskState.Running;
            // Any exception from Run_Internal is logged here and not rethrown, so the caller never
            // sees a task failure.
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                Run_Internal();
                sw.Stop();
                _logger.Info($"{Name} task completed. Elapsed: {sw.Elapsed}");
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error running task " + Name + ". See logs for details.");
            }
            // This is reached on both the success and failure paths, so the next Run is never
            // blocked by a task that threw.
            State = ScheduledTaskState.Ready;
        }
    }
}
