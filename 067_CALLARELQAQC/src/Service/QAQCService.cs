/*
 * Runs the QAQC engine as a Windows service. The constructor takes the shared Unity container.
 * OnStart resolves the engine, initialises it and starts its logging, then opens a WCF host for
 * the command handler. OnStop closes the host before disposing the container, and shutdown takes
 * the same path.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using NLog;
using Unity;

namespace CALLAREL.QAQC.Service
{
    /// <summary>
    /// Service that resolves the QAQC engine, starts it and hosts its command endpoint over WCF.
    /// </summary>
    public class QAQCService : ServiceBase
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IUnityContainer _container;
        private QAQC _qaqc;
        private ServiceHost _wcfServiceHost;

        public QAQCService()
        {
            CanShutdown = true;
            ServiceName = "CALLAREL QAQC";
            _container = UnityConfig.GetConfiguredContainer();
        }

        protected override void OnStart(string[] args)
        {
            _logger.Info("Starting QAQC Service.");
            try
            {
                // QAQC and QAQCCommand_WCF are container singletons, so the handler resolved below
                // wraps this same engine, which is ready before the host opens.
                _qaqc = _container.Resolve<QAQC>();
                _qaqc.Initialize();
                _qaqc.StartLogging();

                _wcfServiceHost = new ServiceHost(_container.Resolve<QAQCCommand_WCF>());
                _wcfServiceHost.Open();
                _logger.Info("QAQC Service initialized");
            }
            catch (Exception e)
            {
                _logger.Fatal(e, "An error was encountered during startup of the CALLAREL QAQC service!");
                // Any startup failure ends the process with exit code 1, so no service keeps
                // running without an engine or host.
                ExitCode = 1;
                Environment.Exit(1);
            }
        }

        protected override void OnStop()
        {
            _logger.Info("Stopping QAQC service.");
            try
            {
                // The host is closed first so that no command arrives while the engine is being
                // disposed.
                _wcfServiceHost?.Close();
                // Disposing the container disposes the QAQC engine and the other singletons.
                _container.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error stopping the QAQC service!");
            }
            _logger.Info("--- QAQC service stopped ---");
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
