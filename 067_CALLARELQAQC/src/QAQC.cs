/*
 * Hosts the QAQC runtime: it wires the input manager, output manager and resource monitor, and
 * receives observation and error callbacks from ACQ, which it hands to the input manager on
 * background tasks. Initialize must run before StartLogging, because Initialize creates the output
 * manager. The static IsInitializing flag makes incoming observations be skipped while the
 * managers are built or rebuilt. Both update methods tear the managers down and rebuild them in
 * the same order as Initialize. ACQ receives OnQAQCOperationChange(1) ten seconds after Initialize
 * and OnQAQCOperationChange(0) on Dispose. The static QAQCStopped flag is shared with
 * ResourceManager, which sets and clears it from its resource checks.
 */
using NLog;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing.Observations;
using System;
using System.ServiceModel;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using Unity;

namespace CALLAREL.QAQC
{
    public class QAQC : IDisposable
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private InputManager _inputManager;
        private static ReferenceModel _referenceModel;
        private OutputManager _outputManager;
        private ResourceManager _resourceManager;
        /// <summary>
        /// Fires 10 seconds after Initialize starts it; NotifyACQ stops it on the first tick, so
        /// ACQ is notified once.
        /// </summary>
        private System.Timers.Timer notifyTimer = new System.Timers.Timer(10000d);

        /// <summary>
        /// Static, so every QAQC instance shares one container; Initialize and both update methods
        /// resolve outputs, reference data sources, the source repository and the parser from it.
        /// </summary>
        internal static Unity.IUnityContainer IoCContainer { get; set; }
        internal DataMonitor DataMonitor { get; set; }
        private IQAQCDefinitionRepository _qaqcRepository { get; set; }
        /// <summary>
        /// ResourceManager sets this to true on an alarm or a rate-limited warning and clears it
        /// after a check with no alert; the constructor here resets it to false.
        /// </summary>
        public static bool QAQCStopped { get; set; }

        /// <summary>
        /// Only stores dependencies and builds the DataMonitor; nothing is opened until Initialize.
        /// Any exception is logged by its message only and is not rethrown.
        /// </summary>
        public QAQC(Unity.IUnityContainer container,
                    CALLAREL.DataManagerModel.IDataManager dataManager, 
                    InputManager inputManager, 
                    ResourceManager resourceManager,
                    IQAQCDefinitionRepository qaqcRepository)
        {
            try
            {
                IoCContainer = container;
                _inputManager = inputManager;
                IoCContainer = container;
                _qaqcRepository = qaqcRepository;
                _resourceManager = resourceManager;
                this.DataMonitor = new DataMonitor(dataManager, inputManager);
                QAQCStopped = false;
            }
            catch(Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Opens the output manager if it is not already open, then starts its logging, and returns
        /// false after logging any exception. _outputManager is first created in Initialize, so
        /// before that the IsOpen read throws NullReferenceException, which is caught here and
        /// yields false.
        /// </summary>
        public bool StartLogging()
        {
            _logger.Trace("Starting logging - opening all inputs and outputs");
            try
            { 
                // opening outputs
                if (!_outputManager.IsOpen)
                    _outputManager.Open();

                // start logging
                _outputManager?.StartLogging();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered when attempting to start logging");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order matters: the input manager is opened and initialized first because the output
        /// manager is built from it. Only then is IsInitializing cleared, so ACQOutputUpdate starts
        /// forwarding observations. Logging is not started here; StartLogging is a separate call.
        /// </summary>
        public void Initialize()
        {
            //qaqc input manager
            _inputManager.Open();
            _inputManager.Initialize(null);

            //qaqc output manager
            _outputManager = new OutputManager(_inputManager, _qaqcRepository);
            var outputs = IoCContainer.ResolveAll<CALLAREL.ACQModel.Outputs.IOutput>();
            _outputManager.Initialize(outputs, IoCContainer.Resolve<DataManagerModel.IReferenceDataSources>(), IoCContainer.Resolve<CALLAREL.DataManagerRepositories.ISourceRepository>());

            IsInitializing = false;
            InitializeResourceMonitor();

            try
            {
                notifyTimer.Elapsed += NotifyACQ;
                notifyTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        private void InitializeResourceMonitor()
        {
            if (_resourceManager != null)
            {
                _resourceManager.Start();
            }
        }

        /// <summary>
        /// Stops the timer first so the timer cannot tick again, then sends operation code 1
        /// through a new WCF client. Close is used only while the channel is usable. Otherwise, or
        /// on any exception, Abort tears the channel down, and the using block then disposes the
        /// client.
        /// </summary>
        private void NotifyACQ(object sender, System.Timers.ElapsedEventArgs e)
        {
            notifyTimer.Stop();
            using (var client = new CALLAREL.ACQ.WCF.ACQCommandClient())
            {
                try
                {
                    if (client.State == CommunicationState.Opened || client.State == CommunicationState.Created)
                    {
                        client.OnQAQCOperationChange(1);
                        client.Close();
                    }
                    else
                    {
                        client.Abort();
                        _logger.Error("Error notifying ACQ of QAQC operation status change. {0}", client.State.ToString());
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error notifying ACQ of QAQC operation status change.");
                    client.Abort();
                }
            }
        }

        /// <summary>
        /// Static and true from type load, so observations that arrive before Initialize finishes
        /// are skipped.
        /// </summary>
        private static Boolean IsInitializing = true;

        
        /// <summary>
        /// Rebuilds both managers on the same InputManager instance, tells the parser the
        /// configuration changed, and restarts logging. StartLogging's result is not checked, so a
        /// failure there still returns true. If an earlier step throws, the method returns false
        /// with IsInitializing still true, and observations keep being skipped.
        /// </summary>
        public bool UpdateConfigurationPublished()
        {
            try
            {
                _logger.Info("QAQC has been notified of a new sensor configuration and is initializing changes.");
                IsInitializing = true;

                //qaqc input manager
                _inputManager.Dispose();
                _inputManager.Open();
                _inputManager.Initialize(null);

                //qaqc output manager
                _outputManager?.Dispose();
                _outputManager = new OutputManager(_inputManager, _qaqcRepository);
                var outputs = IoCContainer.ResolveAll<CALLAREL.ACQModel.Outputs.IOutput>();
                _outputManager.Initialize(outputs, IoCContainer.Resolve<DataManagerModel.IReferenceDataSources>(), IoCContainer.Resolve<CALLAREL.DataManagerRepositories.ISourceRepository>());

                // parser
                var parser = IoCContainer.Resolve<CALLAREL.Parsing.IObservationParser>();
                parser.ConfigurationChanged();

                //start logging so we can receive new QAQC messages
                StartLogging();

                IsInitializing = false;
                _logger.Info("New sensor configuration has finished being incorporated into ACQ runtime.");
                return true;


            }
            catch (Exception ex)
            {
                _logger.Error(ex, "QAQC failed to reinitialize upon new sensor configuration changes.");
                return false;
            }

        }

        /// <summary>
        /// Returns true once processing is queued, not when it finishes. Exceptions inside
        /// ProcessMessages happen on the task and never reach this catch. While IsInitializing is
        /// true, the batch is dropped but true is still returned.
        /// </summary>
        public bool ACQOutputUpdate(MessageObservation[] observations)
        {
            try
            {
                if (IsInitializing)
                {
                    // QAQC is initializing due to changes in runtime.  
                    return true;
                }

                System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(() => _inputManager.ProcessMessages(observations));
                task.Start();


                return true;
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error in ACQOutputUpdate");
                return false;
            }
        }

        /// <summary>
        /// Logs the error, then queues ProcessError on a background task. If exception is null,
        /// exception.ToString() throws before the task starts, so the call returns false.
        /// </summary>
        public bool ACQErrorUpdate(string message, Exception exception)
        {
            try
            {
                _logger.Error(exception, "Error ACQErrorUpdate error message received in QAQC. {0}: {1}", message, exception.ToString());
                System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(() => _inputManager.ProcessError(message, exception));
                task.Start();

                return true;
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error in ACQOutputUpdate");
                return false;
            }
        }

        /// <summary>
        /// Same rebuild as UpdateConfigurationPublished, except that the parser is not notified.
        /// _outputManager is disposed without a null check here, so a call before Initialize
        /// returns false and leaves IsInitializing true.
        /// </summary>
        public bool UpdateQaqcDefinitionsSaved()
        {
            try
            {
                _logger.Info("QAQC has been notified of new QAQC definitions and is initializing changes.");
                IsInitializing = true;

                //qaqc input manager
                _inputManager.Dispose();
                _inputManager.Open();
                _inputManager.Initialize(null);

                //qaqc output manager
                _outputManager.Dispose();
                _outputManager = new OutputManager(_inputManager, _qaqcRepository);
                var outputs = IoCContainer.ResolveAll<CALLAREL.ACQModel.Outputs.IOutput>();
                _outputManager.Initialize(outputs, IoCContainer.Resolve<DataManagerModel.IReferenceDataSources>(), IoCContainer.Resolve<CALLAREL.DataManagerRepositories.ISourceRepository>());

                //start logging so we can receive new QAQC messages
                StartLogging();

                IsInitializing = false;
                _logger.Info("New quality definition updates are now in effect.");
                return true;


            }
            catch (Exception ex)
            {
                _logger.Error(ex, "QAQC failed to reinitialize upon new QAQC definition changes.");
                return false;
            }
        }

        /// <summary>
        /// Stops only the output manager's logging; the input manager stays open. Returns true when
        /// no output manager exists yet.
        /// </summary>
        public bool StopLogging()
        {
            _logger.Trace("Stopping QAQC logging - closing all inputs and outputs");
            try
            {
                // stop outputs
                _outputManager?.StopLogging();


            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error encountered when attempting to stop logging");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops logging, sends operation code 0 to ACQ, then stops and disposes the resource
        /// manager. Failures in the ACQ notification are swallowed without logging. The resource
        /// manager field is nulled in finally, so a second Dispose skips that step.
        /// </summary>
        public void Dispose()
        {
            StopLogging();
            GC.SuppressFinalize(this);

            using (var client = new CALLAREL.ACQ.WCF.ACQCommandClient())
            {
                try
                {
                    // A fresh client is in Created state; the channel opens on first use.
                    if (client.State == CommunicationState.Opened || client.State == CommunicationState.Created)
                    {
                        client.OnQAQCOperationChange(0);
                        client.Close();
                    }
                    else
                    {
                        client.Abort();
                    }
                }
                catch (Exception)
                {
                    client.Abort();
                }
            }

            if (_resourceManager != null)
            {
                try
                {
                    _resourceManager.Stop();
                    _resourceManager.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of ACQ resource manager!");
                }
                finally
                {
                    _resourceManager = null;
                }
            }
        }

    }
}
