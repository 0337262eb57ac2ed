using Unity;
using NLog;
using System;
using System.ServiceModel;
using System.Threading.Tasks;


namespace CALLAREL.AutoDetect.Console
{
    /// <summary>
    /// Controller that hosts the WCF service for handling AutoDetect commands.  
    /// </summary>
    public class AutoDetectConsoleController
    {
        private IUnityContainer _container;
        private volatile SensorDetector _sensorDetector;
        private Logger _logger = LogManager.GetCurrentClassLogger();

        private ServiceHost _wcfServiceHost = null;


        /// <summary>
        /// Creates a new instance of AutoDetectController and a new UnityContainer.
        /// </summary>
        public AutoDetectConsoleController()
        {
            _logger.Trace("Instantiating console AutoDetectController and Unity container.");
            // The container comes from a process-wide cached instance, so every controller in this
            // process shares it and its singletons.
            _container = UnityConfig.GetConfiguredContainer();
        }


        /// <summary>
        /// Creates the SensorDetector instance and starts the WCF service 
        /// running and listening for service requests.
        /// </summary>
        internal async Task StartSensorAutoDetectServiceAsync()
        {
            _logger.Info("Console:  Controller requested to start Auto-Detection service.");
            // Every startup exception is logged as fatal and rethrown, so the caller sees the
            // failure. With no await inside, the method also finishes before returning.
            try
            {
                // instantiate the SensorDetector 
                _sensorDetector = _container.Resolve<SensorDetector>();

                // close WCF service host if it is already open (somehow.)
                if (_wcfServiceHost != null)
                    _wcfServiceHost.Close();

                // create and open the new WCF service host
                _wcfServiceHost = new ServiceHost(_container.Resolve<CALLAREL.AutoDetectModel.WCF.IAutoDetectCommand>());
                // Opening starts listening; from this point clients can call into the detector.
                _wcfServiceHost.Open();
                // Mono's ServiceHost.Open leaves an ambient transaction on this thread, which EF refuses at shutdown.
                System.Transactions.Transaction.Current = null;

                _logger.Info("Sensor Auto-Detect Console started successfully.");
            }
            catch (Exception exception)
            {
                _logger.Fatal(exception, "An error was encountered during startup of the Sensor Auto-Detect Console.");
                throw;
            }
        }


        /// <summary>
        /// This should be called prior to exit of the process to gracefully
        /// shut down all resources and dispose of the unity container and 
        /// related items.  Not necessary for correct operation, mainly
        /// for 'cleanliness'.
        /// </summary>
        internal void StopSensorAutoDetection()
        {
            _logger.Info("Console:  Stopping Sensor Auto-Detection.");
            if (_sensorDetector != null)
            {
                // Detection is stopped before disposal so the detector gets a chance to end its
                // current operation first.
                _sensorDetector.StopDetection();

                _logger.Trace("Disposing of Sensor Auto-Detector instance.");
                try
                {
                    _sensorDetector.Dispose();
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Error disposing of Sensor Auto-Detector instance.");
                }
                finally
                {
                    // Cleared in finally so a second call skips this block even if Dispose threw.
                    _sensorDetector = null;
                }
            }



            // close/dispose of wcf service host instance
            if (_wcfServiceHost != null)
            {
                try
                {
                    // Close can throw, for example when the host is faulted. The error is logged
                    // so the remaining cleanup still runs.
                    _wcfServiceHost.Close();
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Error disposing of Sensor Auto-Detect WCF service host instance!");
                }
                finally
                {
                    _wcfServiceHost = null;
                }
            }
            

            // dispose of the container when it is no longer used
            if (_container != null)
            {
                _logger.Trace("Disposing of Unity container.");
                try
                {
                    // Disposing the container ends its container-controlled singletons as well.
                    // Because the cached container is the same object, anything that asks for it
                    // afterwards gets this disposed instance.
                    _container.Dispose();
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Error disposing of UnityContainer instance!");
                }
                finally
                {
                    _container = null;
                }
            }
            _logger.Info("Sensor Auto-Detection stopped successfully.");
        }
    }
}
