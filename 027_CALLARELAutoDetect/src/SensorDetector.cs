/*
 * Abstract base for sensor auto-detection across a set of message interfaces. Concrete classes
 * supply the interface list, the detection run, per-interface start and stop, and configuration
 * handling. Construction lowers the process priority, stores the Unity container in a static
 * property, starts the config monitor and subscribes to it, builds the initial config models, and
 * creates a ConfigProvider for the ConfigHub URL taken from app settings. DetectAllAsync clears
 * stored messages and detection status, then launches runDetectionAsync on the thread pool without
 * awaiting it. addMessagesAndNotifyAsync stores found messages and reports their count to the
 * config hub. Dispose unhooks and tears down the monitor and the provider.
 */
#region Using Directives

using NLog;
using CALLAREL.AutoDetectModel;
using CALLAREL.AutoDetectModel.WCF;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.DataManager.Client.Consumer;
using System;
using CALLAREL.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Threading.Tasks;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManager.Client;
using Unity;

#endregion Using Directives

namespace CALLAREL.AutoDetect
{
    public abstract class SensorDetector : IAutoDetectCommand, IDisposable
    {
        protected readonly object _locker = new object();

        protected static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected bool _stopDetection = false;

        protected IDetectedMessageRepository _detectedMessageRep;

        protected ConfigMonitor _configMonitor;
        protected ConfigProvider _configProvider;

        /// <summary>
        /// Static, so each newly constructed detector replaces the container that every other
        /// reader of this property sees.
        /// </summary>
        internal static IUnityContainer IoCContainer { get; private set; }

        public SensorDetector(IUnityContainer container, ConfigMonitor configMonitor, IDetectedMessageRepository detectedMessageRep)
        {
            try
            {
                // Applies to the whole process, not just this object, and is set again on every
                // construction.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

                _logger.Trace("Instantiating SensorDetector");

                IoCContainer = container;

                _detectedMessageRep = detectedMessageRep;
                _configMonitor = configMonitor;

                // The monitor is started and subscribed before ConfigModels is populated by the
                // next call.
                initConfigMonitor();

                // ConfigModels is still null on a fresh object and no changes are passed, so this
                // takes the initializeFullConfig branch.
                initializeConfigModels();

                this.IsDetecting = false;

                // Created last, so if an earlier step throws, _configProvider stays null; Dispose
                // checks for that.
                _configProvider = new ConfigProvider("AutoDetect.SensorDetector", ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "ConfigHub");
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error encountered instantiating SensorDetector.");
                // Logged and rethrown, so a failure in any setup step fails the construction.
                throw ex;
            }
        }

        public abstract ReadOnlyCollection<IMessageInterface> MessageInterfaces { get; }
        public bool IsDetecting { get; protected set; }
        protected ConcurrentDictionary<Guid, ConfigModel> ConfigModels { get; set; }

        /// <summary>
        /// Starts detecting sensors on all available ports
        /// </summary>
        /// <param name="commonSettingsOnly">Indicates whether only common settings values should be used.</param>
        public async Task DetectAllAsync(bool commonSettingsOnly)
        {
            try
            {
                // The base class only ever assigns false to IsDetecting, so this guard depends on
                // derived classes setting it.
                if (this.IsDetecting)
                {
                    _logger.Info("Detection underway, call to DetectAllAsync ignored.");
                    return;
                }

                _logger.Info($"Starting detection on the server's serial ports using {(commonSettingsOnly ? "only common" : "all possible")} settings.");

                // Stored messages and status are cleared before the run starts, so earlier results
                // are gone even if the new run fails.
                this._detectedMessageRep.DeleteAllMessages();
                this._detectedMessageRep.DeleteAutoDetectionStatus();

                // The task is not awaited, so DetectAllAsync completes before detection does.
                // Exceptions thrown inside runDetectionAsync do not reach the catch below.
                Task.Run(() => this.runDetectionAsync(commonSettingsOnly));
            }
            catch (System.Exception ex)
            {
                // Errors from the repository deletes are logged but not rethrown, so the caller
                // still gets a completed task.
                _logger.Error(ex, "Error encountered when attempting to start sensor auto-detection.");
            }
        }

        /// <summary>
        /// Haltes processes that are actively detecting sensors and any ongoing listening.
        /// </summary>
        public abstract void StopDetection();

        /// <summary>
        /// Starts detecting sensors on the specified message interface.
        /// </summary>
        /// <param name="messageInterfaceName">The name of the interface on which to detect.</param>
        /// <param name="commonSettingsOnly">Indicates whether only common settings values should be used.</param>
        public abstract Task DetectOnInterfaceAsync(string messageInterfaceName, bool commonSettingsOnly);

        /// <summary>
        /// Haltes the process of detecting sensors on the specified port and stops listening on the port.
        /// </summary>
        /// <param name="messageInterfaceName">The name of the interface on which to detect.</param>
        /// <param name="lockingTemplateID">A locking template's ID.  If the templateID doesn't match the active template's ID the process won't be stopped.  This is to prevent old lingering processes from stopping wrong process.</param>
        public abstract void StopDetectionOnInterface(string messageInterfaceName, Guid? lockingTemplateID);

        #region Private Methods

        private void initConfigMonitor()
        {
            _logger.Trace("Initializing configuration monitor");

            this._configMonitor.Start();

            this._configMonitor.OnConfigurationPublished += OnNewSensorConfigurationPublished;
        }

        protected abstract void initializeFullConfig();

        /// <summary>
        /// The first call, with ConfigModels null, builds the full configuration. Later calls, such
        /// as from a publish handler, pass the changes to processConfigChanges.
        /// </summary>
        protected void initializeConfigModels(PublishedConfigurationArgs changes = null)
        {
            if (this.ConfigModels == null)
                initializeFullConfig();
            else
                processConfigChanges(changes);
        }

        protected abstract void processConfigChanges(PublishedConfigurationArgs changes);

        protected async Task addMessagesAndNotifyAsync(List<DetectedMessage> messages)
        {
            // The messages are stored even when the list is empty. Only the hub notification is
            // skipped for zero messages.
            _detectedMessageRep.AddDetectedMessages(messages);

            if (messages.Count > 0)
            {
                _logger.Trace($"Invoking OnMessagesDetected for {messages.Count} new detected messages.");
                
                // ContinueWith with an async lambda yields a Task<Task>. Awaiting it waits only
                // until the lambda reaches its first await, not until InvokeOnMessagesDetected
                // finishes. A failed Connect is logged here instead of being thrown.
                await this._configProvider.Connect().ContinueWith(async (task) =>
                {
                    if (task.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException to the innermost cause
                        // for the log.
                        _logger.Error(task.Exception.GetBaseException(), $"There was an error Invoking OnMessagesDetected for {messages.Count} new detected messages.");
                    }
                    else
                    {
                        _logger.Trace("Connected to Config Hub and calling OnMessagesDetected");
                        await _configProvider.InvokeOnMessagesDetected(messages.Count);
                    }
                });
            }
        }

        #endregion Private Methods

        /// <summary>
        /// Process published configuration changes
        /// </summary>
        protected abstract void OnNewSensorConfigurationPublished(object sender, PublishedConfigurationArgs e);

        protected abstract Task runDetectionAsync(bool commonSettingsOnly);

        protected abstract Task handleMessageInterfaceMessagesAsync(List<MessageInterfaceMessage> messages);

        #region IDisposable Implementation

        /// <summary>
        /// Each resource is torn down in its own try block, so a failure with the monitor does not
        /// stop the provider from being closed. Nulling the fields in finally makes a second
        /// Dispose call a no-op.
        /// </summary>
        public virtual void Dispose()
        {
            if (this._configMonitor != null)
            {
                try
                {
                    // The handler is unsubscribed first, so no publish event reaches it while the
                    // monitor stops.
                    this._configMonitor.OnConfigurationPublished -= OnNewSensorConfigurationPublished;
                    this._configMonitor.Stop();
                    this._configMonitor.Dispose();
                }
                catch (Exception ex)
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(ex, "Error disposing of configuration monitor!");
                }
                finally
                {
                    this._configMonitor = null;
                }
            }

            if (this._configProvider != null)
            {
                try
                {
                    // The provider is cancelled before disposal.
                    this._configProvider.Cancel();
                    this._configProvider.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Error closing connection to config provider!");
                }
                finally
                {
                    this._configProvider = null;
                }
            }
        }


        #endregion IDisposable Implementation
    }
}
