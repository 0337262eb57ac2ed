/*
 * Runs the NetCdf engine as a Windows service. OnStart resolves the engine and starts the
 * configuration monitor from the shared Unity container, then opens a WCF host around that same
 * engine instance. Stop and shutdown share one cleanup, which closes the host before disposing the
 * engine and then the container.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using NLog;
using CALLAREL.ConfigMonitoring.Client;
using Unity;

namespace CALLAREL.NetCdf.Service
{
    /// <summary>
    /// Hosts NetCdf, the export and streaming engine, over its INetCdfCommand contract (endpoint in
    /// the exe.config), and keeps it told of configuration publishes.
    /// </summary>
    public class NetCdfService : ServiceBase
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IUnityContainer _container;
        private NetCdf _netCdf;
        private ServiceHost _wcfServiceHost;

        public NetCdfService()
        {
            ServiceName = "CALLAREL NetCdf";
            // Without CanShutdown, the service control manager would not call OnShutdown when the
            // system shuts down.
            CanShutdown = true;
            _container = UnityConfig.GetConfiguredContainer();
        }

        protected override void OnStart(string[] args)
        {
            _logger.Info("Starting NetCdf Service.");
            try
            {
                _netCdf = _container.Resolve<NetCdf>();
                _container.Resolve<ConfigMonitor>().Start();
                // The host is given the instance, which NetCdf's InstanceContextMode.Single allows.
                _wcfServiceHost = new ServiceHost(_netCdf);
                _wcfServiceHost.Open();
                _logger.Info("NetCdf Service started.");
            }
            catch (Exception e)
            {
                _logger.Fatal(e, "An error was encountered during startup of the CALLAREL NetCdf service!");
                ExitCode = 1;
                // Environment.Exit ends the process here, so OnStart never returns and no cleanup
                // runs after a failed start.
                Environment.Exit(1);
            }
        }

        protected override void OnStop() => cleanUpService();

        protected override void OnShutdown() => cleanUpService();

        /// <summary>
        /// Each field is null-checked and then cleared, and a failing host close is caught. So
        /// disposal still happens after a throwing close, and a second call only logs again.
        /// </summary>
        private void cleanUpService()
        {
            try { _wcfServiceHost?.Close(); } catch (Exception e) { _logger.Error(e, "Error closing the NetCdf WCF host!"); }
            _wcfServiceHost = null;
            _netCdf?.Dispose();
            _netCdf = null;
            _container?.Dispose();
            _container = null;
            _logger.Info("NetCdf service stopped.");
        }
    }
}
