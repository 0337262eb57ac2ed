/*
 * Describes what a scheduler needs from a task: its name, target, timing, current state and a Run
 * entry point.
 */
using System;

namespace CALLAREL.Scheduler.Models.Tasks
{
    public interface IScheduledTask
    {
        string Name { get; }
        byte Target { get; }
        TimeSpan Interval { get; }
        ScheduledTime ScheduledTime { get; }
        ScheduledTaskState State { get; }

        void Run();
    }

    public enum ScheduledTaskState
    {
        Ready = 0,
        Running = 1,
        Error = 2
    }
}
