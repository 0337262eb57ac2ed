/*
 * Runs the event logger as an operating system service. The constructor obtains the shared Unity
 * container, OnStart resolves the EventLogger and opens a WCF host around the command handler, and
 * OnStop or OnShutdown tear both down. A startup failure ends the whole process with exit code 1.
 * Cleanup closes the host before disposing the container, so no request is still arriving while
 * the objects it uses are released.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using NLog;
using CALLAREL.EventLogger;
using CALLAREL.EventModel.WCF;
using Unity;

namespace CALLAREL.EventLogger.Service
{
    public partial class EventLoggerService : System.ServiceProcess.ServiceBase
    {

        /// <summary>
        /// Keeps the container's EventLogger singleton referenced by the service for as long as it
        /// runs.
        /// </summary>
        private volatile CALLAREL.EventLogger.EventLogger _eventLoggerInstance;
        private IUnityContainer _container;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        public ServiceHost _wcfServiceHost = null;

        public EventLoggerService()
        {
            _logger.Trace("Creating Event Logger service and Unity container.");
            this.ServiceName = "CALLAREL Event Logger";
            this.CanShutdown = true;

            // GetConfiguredContainer builds and registers the container once per process and
            // returns that same container on every later call.
            _container = UnityConfig.GetConfiguredContainer();

            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _logger.Info("Starting Event Logger Service.");
            try
            {
                // Resolved before the host opens, so a construction failure aborts startup before
                // any client can connect.
                _eventLoggerInstance = _container.Resolve<CALLAREL.EventLogger.EventLogger>();

                _logger.Trace("EventLogger resolved, setting up WCF service host");
                // Closes a host left from an earlier OnStart, so only one host listens at a time.
                if (_wcfServiceHost != null)
                    _wcfServiceHost.Close();

                // Passing an instance here requires the service type to be single-instance, and
                // the command handler's ServiceBehavior attribute provides that.
                _wcfServiceHost = new ServiceHost(_container.Resolve<IEventLoggerCommand>());
                _wcfServiceHost.Open();
                // Mono's ServiceHost.Open leaves an open ambient transaction on this thread, which
                // OnStop also runs on; EF refuses to save the event states under it.
                System.Transactions.Transaction.Current = null;
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "An error was encountered during startup of the CALLAREL Event Logger service!");
                ExitCode = 1;
                // Exits the process directly, so the success message below is logged only when
                // startup completed.
                Environment.Exit(1);
            }

            _logger.Info("Event Logger Service started successfully.");
        }

        protected override void OnStop()
        {
            _logger.Info("Stopping Event Logger service.");

            cleanUpService();

            _logger.Info("Event Logger service stopped successfully.");
        }

        protected override void OnShutdown()
        {
            _logger.Info("Windows shutting down -- shutting down the Event Logger service.");

            cleanUpService();

            _logger.Info("Event Logger service shutdown successfully.");
        }

        /// <summary>
        /// Each step nulls its field in finally even when disposal throws, so a repeated call skips
        /// work that is already done.
        /// </summary>
        private void cleanUpService()
        {
            if (_wcfServiceHost != null)
            {
                try
                {
                    _wcfServiceHost.Close();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of Event Logger service host instance!");
                }
                finally
                {
                    _wcfServiceHost = null;
                }
            }

            if (_container != null)
            {
                _logger.Trace("Disposing of Unity container.");
                try
                {
                    _container.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of UnityContainer instance!");
                }
                finally
                {
                    _container = null;
                }
            }
        }
    }
}
