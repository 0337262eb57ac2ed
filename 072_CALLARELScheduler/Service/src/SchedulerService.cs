/*
 * Runs the Scheduler as a Windows service. OnStart resolves the singleton Scheduler, initialises
 * it and opens a WCF host around that instance. Stop and shutdown share one cleanup, which closes
 * the host and then disposes the scheduler and the container.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using NLog;
using Unity;

namespace CALLAREL.Scheduler.Service
{
    /// <summary>
    /// Hosts the Scheduler: its tasks start on their timers and ISchedulerCommand is served over
    /// WCF (endpoint in the exe.config).
    /// </summary>
    public class SchedulerService : ServiceBase
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IUnityContainer _container;
        private Scheduler _scheduler;
        private ServiceHost _wcfServiceHost;

        public SchedulerService()
        {
            ServiceName = "CALLAREL Scheduler";
            CanShutdown = true;
            // The container is built here in the constructor, so all registrations exist before
            // the service controller calls OnStart.
            _container = UnityConfig.GetConfiguredContainer();
        }

        protected override void OnStart(string[] args)
        {
            _logger.Info("Starting Scheduler Service.");
            try
            {
                _scheduler = _container.Resolve<Scheduler>();
                _scheduler.Initialize();
                // The host is given the instance, which Scheduler's InstanceContextMode.Single allows.
                _wcfServiceHost = new ServiceHost(_scheduler);
                _wcfServiceHost.Open();
                _logger.Info("Scheduler Service started.");
            }
            catch (Exception e)
            {
                _logger.Fatal(e, "An error was encountered during startup of the CALLAREL Scheduler service!");
                ExitCode = 1;
                // A startup failure ends the process with code 1 rather than leaving a service
                // with no host.
                Environment.Exit(1);
            }
        }

        protected override void OnStop() => cleanUpService();

        protected override void OnShutdown() => cleanUpService();

        private void cleanUpService()
        {
            // A failing Close is logged and swallowed, so the scheduler and container are still
            // disposed. Each reference is then set to null, so a second cleanup, as from stop
            // followed by shutdown, only logs.
            try { _wcfServiceHost?.Close(); } catch (Exception e) { _logger.Error(e, "Error closing the Scheduler WCF host!"); }
            _wcfServiceHost = null;
            _scheduler?.Dispose();
            _scheduler = null;
            _container?.Dispose();
            _container = null;
            _logger.Info("Scheduler service stopped.");
        }
    }
}
