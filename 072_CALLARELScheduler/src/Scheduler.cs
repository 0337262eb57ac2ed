using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Scheduler.Models.Tasks;
using CALLAREL.Scheduler.Models.WCF;
using System;
using System.Linq;
using System.ServiceModel;
using Unity;

namespace CALLAREL.Scheduler
{
    /// <summary>
    /// One instance serves every WCF call; the service host is given this instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Scheduler : ISchedulerCommand, IDisposable
    {
        #region Properties
        // Initialized in constructor
        private readonly IUnityContainer _container;
        private readonly IAppSettingsRepository _appSettings;
        private readonly ScheduledTaskManager _taskManager;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private bool _disposed = false;
        #endregion

        #region Ctor
        /// <summary>
        /// The task manager is injected and is disposed by this class.
        /// </summary>
        public Scheduler(IUnityContainer container, IAppSettingsRepository appSettings, ScheduledTaskManager taskManager)
        {
            _container = container;
            _appSettings = appSettings;
            _taskManager = taskManager;
        }
        #endregion

        /// <summary>
        /// Only tasks whose Target bit flags include the configured role are started; an absent or
        /// unparsable setting leaves the manager uninitialized.
        /// </summary>
        public void Initialize()
        {
            // Resolve all instances of the IScheduledTask interface
            var tasks = _container.ResolveAll<IScheduledTask>();

            // The setup type MUST be defined (as either a Node or Manager) so that the right tasks get initialized for the given server type
            var tmpSetupType = _appSettings.GetApplicationSetting("ServerSetupType");
            // Returning before Initialize leaves the manager's dictionaries null, so RunTask on
            // this scheduler will throw until it is restarted with a valid setting.
            if (tmpSetupType is null)
            {
                _logger.Warn(@"CALLAREL.app_setting must have a value for 'ServerSetupType' in order to use the scheduler. Scheduler will need to be restarted after the setting is added in order to function properly.");
                
                return;
            }

            // Enum.TryParse is case sensitive here and also accepts numeric strings.
            if (!Enum.TryParse<ScheduledTaskTarget>(tmpSetupType, out var target))
            {
                _logger.Warn(@"CALLAREL.app_setting must have a value for 'ServerSetupType' in order to use the scheduler. Scheduler will need to be restarted after the setting is added in order to function properly.");

                return;
            }

            // Filter for tasks that meet the match for the given CALLAREL.app_settings
            var setupTasks = tasks
                .Where(x => x.State != ScheduledTaskState.Error)
                .Where(x => (x.Target & (byte)target) == (byte)target);

            // Initialize the manager with only the matching tasks that are not in an error state
            _taskManager.Initialize(setupTasks);

            // Start the task manager
            _taskManager.Start();
        }

        #region ISchedulerCommand
        /// <summary>
        /// Passes the name through unchanged; no check is made that Initialize succeeded.
        /// </summary>
        public void RunTask(string name)
        {
            _taskManager.RunTask(name);
        }
        #endregion

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // Stops all timers through the manager's own disposal.
                _taskManager.Dispose();

                _logger.Info("Disposing of Scheduler");
            }

            _disposed = true;
        }
        #endregion
    }
}
