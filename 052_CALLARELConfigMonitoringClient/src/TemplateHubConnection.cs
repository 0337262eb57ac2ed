/*
 * Wraps a TemplateConsumer for the template hub. The constructor creates the consumer and wires
 * its added, deleted, invalidated and updated notifications to handlers that re-raise them with
 * the template's Guid. It then starts connecting on a background task without waiting for it.
 * OpenTemplate and CloseTemplate pass straight through to the consumer, and Dispose unhooks all
 * four handlers before it cancels and releases the consumer.
 */
using NLog;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using System;
using System.Threading.Tasks;

namespace CALLAREL.ConfigMonitoring.Client
{
    public class TemplateHubConnection : IHubConnection
    {

        #region Fields
        private TemplateConsumer _provider;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Events

        public event EventHandler<Guid> OnTemplateAdded;
        public event EventHandler<Guid> OnTemplateUpdated;
        public event EventHandler<Guid> OnTemplateInvalidated;
        public event EventHandler<Guid> OnTemplateDeleted;
        #endregion

        #region Properties
        public string HubURL { get; private set; }
        public string Name { get { return _provider.HubName; } }
        #endregion

        #region Constructors
        /// <summary>
        /// Uses no hub URL and the client name "UnknownClient".
        /// </summary>
        public TemplateHubConnection()
            : this(null, "UnknownClient") { }
        public TemplateHubConnection(string hubUrl, string clientName)
        {
            // Only the synchronous steps are covered here. A connection failure in the background
            // task is logged inside that task and faults it instead of reaching this handler.
            try
            {
                HubURL = hubUrl;

                _provider = new TemplateConsumer(clientName, HubURL, "TemplateHub");

                _provider.OnTemplateAdded += onTemplateAdded;
                _provider.OnTemplateDeleted += onTemplateDeleted;
                _provider.OnTemplateInvalidated += onTemplateInvalidated;
                _provider.OnTemplateUpdated += onTemplateUpdated;

                //Disconnections should be handled within the SystemConfigProvider
                Task.Run(() =>
                {
                    try
                    {
                        // GetResult rethrows the original exception, so this catch sees a
                        // hub exception raised by Connect.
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
                _logger.Error(ex, "Unable to connect to template hub!");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the consumer's task without awaiting it, so any failure surfaces when the caller
        /// awaits the result.
        /// </summary>
        public Task OpenTemplate(Guid templateId)
        {
            return _provider.OpenTemplate(templateId);
        }
        public Task CloseTemplate(Guid templateId)
        {
            return _provider.CloseTemplate(templateId);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Each handler forwards the consumer's sender and the template Guid unchanged.
        /// </summary>
        private void onTemplateAdded(object sender, Guid e)
        {
            OnTemplateAdded?.Invoke(sender, e);
        }
        private void onTemplateDeleted(object sender, Guid e)
        {
            OnTemplateDeleted?.Invoke(sender, e);
        }
        private void onTemplateInvalidated(object sender, Guid e)
        {
            OnTemplateInvalidated?.Invoke(sender, e);

        }
        private void onTemplateUpdated(object sender, Guid e)
        {
            OnTemplateUpdated?.Invoke(sender, e);
        }
        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Handlers are removed before Cancel, so this connection stops forwarding
            // notifications before the consumer is cancelled. _provider is nulled in finally, so
            // repeat calls do nothing even after a logged failure.
            if (_provider != null)
            {
                try
                {
                    _provider.OnTemplateAdded -= onTemplateAdded;
                    _provider.OnTemplateDeleted -= onTemplateDeleted;
                    _provider.OnTemplateInvalidated -= onTemplateInvalidated;
                    _provider.OnTemplateUpdated -= onTemplateUpdated;
                    _provider.Cancel();
                    _provider.Dispose();
                }
                catch (Exception ex) { _logger.Warn(ex, "Error closing connection to template hub!"); }
                finally { _provider = null; }
            }
        }
        #endregion
    }
}
