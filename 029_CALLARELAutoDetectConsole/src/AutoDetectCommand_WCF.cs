using Unity;
using NLog;
using System;
using System.Threading.Tasks;
using System.ServiceModel;
using CALLAREL.AutoDetectModel.WCF;


namespace CALLAREL.AutoDetect.Console
{

    /// <summary>
    /// An instance of this object is used by the WCF service shell to execute
    /// Auto-detect commands.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple,
                    InstanceContextMode = InstanceContextMode.Single)]
    public class AutoDetectCommand_WCF : IAutoDetectCommand, IDisposable
    {
        /// <summary>
        /// Resolved from the container, where SensorDetector has a container-controlled lifetime,
        /// so this is the same object the controller holds and stops.
        /// </summary>
        private SensorDetector _instance;
        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Single constructor of this class.  This handler is expected to be
        /// initialized with a UnityContainer as the only input.
        /// </summary>
        /// <param name="container"></param>
        public AutoDetectCommand_WCF(IUnityContainer container)
        {
            // The ServiceHost is built around one resolved instance, which is why the service
            // behavior has to declare a single instance context.
            _logger.Info("Console:  Creating new Sensor Auto-Detect command handler");
            _instance = container.Resolve<SensorDetector>();
        }

        
        /// <summary>
        /// Starts auto-detection on all known serial ports until an acceptable
        /// message configuration is found on each port (or all known configurations
        /// are exhausted).
        /// </summary>
        public async Task DetectAllAsync(bool commonSettingsOnly)
        {
            // With ConcurrencyMode.Multiple, calls from several clients can reach this one object
            // at the same time, so the detector it forwards to is shared by all callers.
            _logger.Info("Console:  Starting Sensor Auto-Detection using " + (commonSettingsOnly ? "only common" : "all possible") + " settings.");
            await _instance.DetectAllAsync(commonSettingsOnly);
        }

        /// <summary>
        /// Notifies auto-detect procedure that it should stop.  Current detection
        /// operation will complete before detection stops.
        /// </summary>
        public void StopDetection()
        {
            _logger.Info("Console:  Stopping Sensor Auto-Detection.");
            _instance.StopDetection();
        }

        /// <summary>
        /// Starts auto-detection on the input device and logs any error it raises.
        /// </summary>
        /// <param name="messageInterfaceName">the friendly name of the interface to perform auto-detect on</param>
        /// <param name="commonSettingsOnly">Whether the interface should be considered a 'Common' interface for this command.</param>
        public async Task DetectOnInterfaceAsync(string messageInterfaceName, bool commonSettingsOnly)
        {
            _logger.Info("Console:  Starting single port auto-detection using " + (commonSettingsOnly? "only common" : "all possible") + " settings on " + messageInterfaceName + ".");

            try
            {
                // The continuation examines the detection task's fault itself, so a faulted
                // detection is logged and not rethrown by the await; the catch below only sees
                // exceptions thrown before the task is returned. A cancelled task is neither
                // logged nor rethrown.
                await _instance.DetectOnInterfaceAsync(messageInterfaceName, commonSettingsOnly)
                    .ContinueWith(task =>
                    {
                        // Use continuation to examine for exceptions/faulted state
                        // This will make sure to log any exceptions that happen
                        // in the async thread/stream that feeds data back
                        // from the serial port (or whatever interface).  
                        if (task.IsFaulted)
                        {
                            _logger.Error(task.Exception.GetBaseException(), "Console:  There was an error in DetectOnInterfaceAsync (" + messageInterfaceName + ").");
                        }
                    });
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Console:  Error calling DetectOnInterfaceAsync on " + messageInterfaceName);
            }
        }

        /// <summary>
        /// Passes lockingTemplateID through unchanged; null is allowed by the signature.
        /// </summary>
        public void StopDetectionOnInterface(string messageInterfaceName, Guid? lockingTemplateID)
        {
            _logger.Info("Console:  Stopping Sensor Auto-Detection on " + messageInterfaceName + ".");
            _instance.StopDetectionOnInterface(messageInterfaceName, lockingTemplateID);
        }

        public void Dispose()
        {
            _logger.Info("Console:  Disposing of Sensor Auto-Detect command handler");
            // Disposes the shared detector, so every other holder of the same instance sees it
            // disposed afterwards.
            if (_instance != null)
            {
                _instance.Dispose();
            }
        }
    }



}
