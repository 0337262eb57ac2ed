/*
 * Wraps a ConfigConsumer for the configuration hub. The constructor creates the consumer, wires
 * its three notifications to handlers that re-raise them, and starts connecting on a background
 * task without waiting for it. Settings, releases and deltas are read through the consumer, and
 * the synchronous release calls run on the thread pool. Monitors subscribe to the re-raised
 * events, and Dispose cancels and releases the consumer.
 */
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using System.Threading.Tasks;
using System;
using System.Xml.Linq;
using NLog;
using CALLAREL.Exceptions;

namespace CALLAREL.ConfigMonitoring.Client
{
    public class ConfigHubConnection : IHubConnection
    {
        #region Fields
        private ConfigConsumer _provider;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Events

        public event EventHandler<PublishedConfigurationArgs> OnConfigurationPublished;
        public event EventHandler RunFsdbSyncRequested;
        public event EventHandler OnQaqcSaved;
        #endregion

        #region Properties
        public string HubURL { get; private set; }
        public string Name { get => _provider.HubName; }
        #endregion

        #region Constructors
        /// <summary>
        /// Uses no hub URL and the client name "UnknownClient".
        /// </summary>
        public ConfigHubConnection() : this(null,"UnknownClient") { }
        public ConfigHubConnection(string hubUrl, string clientName)
        {
            // This catch only sees failures in the synchronous steps, such as building the
            // consumer. A failure while connecting happens inside the background task, is logged
            // there, and faults that task without reaching this handler.
            try
            {
                HubURL = hubUrl;
                _provider = new ConfigConsumer(clientName, HubURL, "ConfigHub");
                _provider.ConfigurationPublished += onConfigPublished;
                _provider.RunFsdbSyncRequested += runFsdbSyncRequested;
                _provider.QaqcSaved += onQaqcSaved;
                //Disconnections should be handled within the SystemConfigProvider
                Task.Run(() => {
                    try{
                    _provider.Connect().GetAwaiter().GetResult();
                    }
                    catch (CALLARELHubConnectionException e)
                    {
                        _logger.Error(e);
                        throw;
                    }
                });
                    

            }
            catch (Exception ex)
            {
                _logger.Error(ex,"Unable to connect to configuration hub!");
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The consumer takes the area first and the key second, so with the default the lookup is
        /// ("Application", key).
        /// </summary>
        public async Task<string> GetApplicationSettingAsync(string key, string area="Application")
        {
            return await _provider.ApplicationSetting(area, key);
        }
        /// <summary>
        /// The consumer's delta call is synchronous, so it runs on the thread pool and the caller's
        /// thread stays free while the release identified by releaseID is read.
        /// </summary>
        public async Task<XDocument> GetConfigurationDeltaAsync(Guid releaseID)
        {
            return await Task.Run(() =>
            {
                return _provider.GetConfigurationDelta(releaseID);
            });
        }
        public async Task<XDocument> GetCurrentConfigurationAsync()
        {
            return await Task.Run(() =>
            {
                return _provider.GetConfigurationRelease();
            });

        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Re-raises with the consumer's sender unchanged, so subscribers see the consumer, not
        /// this connection, as the source.
        /// </summary>
        private void onConfigPublished(object sender, PublishedConfigurationArgs e)
        {

            OnConfigurationPublished?.Invoke(sender, e);
        }
        private void runFsdbSyncRequested(object sender, EventArgs e)
        {
            RunFsdbSyncRequested?.Invoke(sender, e);
        }

        private void onQaqcSaved(object sender, EventArgs e)
        {
            OnQaqcSaved?.Invoke(sender, e);
        }
        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Clearing _provider in finally makes a second Dispose a no-op, even when Cancel or
            // Dispose threw and only a warning was logged.
            if (_provider != null)
            {
                try
                {
                    _provider.ConfigurationPublished -= onConfigPublished;
                    _provider.Cancel();
                    _provider.Dispose();
                }
                catch (Exception ex) { _logger.Warn(ex, "Error closing connection to config hub!"); }
                finally { _provider = null; }
            }
        }
        #endregion
    }
}
