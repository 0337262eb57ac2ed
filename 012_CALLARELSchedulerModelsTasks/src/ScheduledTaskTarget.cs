namespace CALLAREL.Scheduler.Models.Tasks
{
    /// <summary>
    /// The target of the scheduled task.
    /// </summary>
    public enum ScheduledTaskTarget
    {
        /// <summary>
        /// A scheduled task that runs on the primary web server.
        /// </summary>
        PrimaryWebServer = 1,

        /// <summary>
        /// A scheduled task that runs on the primary database server.
        /// </summary>
        PrimaryDatabaseServer = 2,

        /// <summary>
        /// A scheduled task that runs on a single machine.
        /// </summary>
        SingleMachine = 4,
    }
}
