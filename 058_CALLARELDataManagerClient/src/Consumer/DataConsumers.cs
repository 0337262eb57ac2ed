using Microsoft.AspNet.SignalR.Client;
using NLog;
using CALLAREL.NotificationModel;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CALLAREL.DataManager.Client.Consumer
{
    /// <summary>
    /// Class used to help clients of the notification consumer
    /// </summary>
    public class NotificationConsumer : DataClient
    {
        #region Private Member Variables
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private IDisposable _onNotificationHandler = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor for notification consumer
        /// </summary>
        /// <param name="clientName">Name to use for client</param>
        /// <param name="baseUrl">Url of services</param>
        /// <param name="hubName">Name of the hub to be connected to</param>
        public NotificationConsumer(string clientName, string baseUrl = "https://localhost", string hubName = "NotificationHub") : base(baseUrl, hubName, clientName)
        { }
        #endregion

        #region Event Handlers
        /// <summary>
        /// A notification event launched from this notification consumer class
        /// </summary>
        public event EventHandler<NotificationEventArgs> NotificationReceived;
        #endregion

        #region Protected Event Launcher Methods
        /// <summary>
        /// Launcher for NotificationReceived event
        /// </summary>
        /// <param name="e">Notification event information tags</param>
        private void OnNotificationReceived(NotificationEventArgs e)
        {
            // The delegate is read once, so a subscriber removing itself during the call cannot
            // cause a null invocation.
            NotificationReceived?.Invoke(this, e);
        }
        #endregion

        /// <summary>
        /// Connect to the specified url/hub name.  Will kick off handler registration
        /// events for the various events this class is to monitor.
        /// </summary>
        /// <returns>Task can be awaited</returns>
        public async override Task Connect()
        {
            await base.Connect();

            // base.Connect can leave Hub null. In that case no handler is attached, and the event
            // never fires.
            if (Hub != null)
            {
                // The previous subscription is disposed before subscribing again. Without this,
                // each call to Connect would add another handler, and every alert would raise
                // NotificationReceived once per connect.
                _onNotificationHandler?.Dispose();
                // The hub method name and the argument types (string, string,
                // NotificationDisplayStyle) must match what the server sends, or the handler is
                // not invoked.
                _onNotificationHandler = Hub.On<string, string, NotificationDisplayStyle>("NewNotification", (title, message, displayStyle) => OnNotificationReceived(new NotificationEventArgs() { Title = title, TxtMessage = message, DisplayStyle = displayStyle }));
            }
        }
    }

    /// <summary>
    /// Primarily for passing information of cat ref data source changed.
    /// </summary>
    public class CatRefDataSourceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Category Reference source whose value has changed
        /// </summary>
        public DataFieldCategorySourceId ChangedCatRefSource { get; set; }

        /// <summary>
        /// The originating data field source before update
        /// </summary>
        public DataFieldSourceId OldOriginatingDataFieldSource { get; set; }

        /// <summary>
        /// The originating data field source after update
        /// </summary>
        public DataFieldSourceId NewOriginatingDataFieldSource {get;set;}

        /// <summary>
        /// Is possible we fail to properly get an update, this indicates that state.
        /// </summary>
        public bool IsFaulted { get; set; } = false;
    }

    /// <summary>
    /// Tag class for passing notification data across invocations
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Plain text title of notification message
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Plain text of notification message
        /// </summary>
        public string TxtMessage { get; set; }

        /// <summary>
        /// Ephemeral, scrolling, display until clicked, no popup, etc
        /// </summary>
        public NotificationDisplayStyle DisplayStyle { get; set; }

        /// <summary>
        /// Encapsulation of generic display notification to include type conditional, de-conflicting...
        /// </summary>
        public void DisplayNotification()
        {
            // POPUPBOX takes no action here, NOTIFY returns at once, and only AUDIO plays
            // the system Question sound. Any other style falls through with no effect.
            if (DisplayStyle == NotificationDisplayStyle.POPUPBOX)
            {
            }
            else if (DisplayStyle == NotificationDisplayStyle.NOTIFY)
            {
                return;
            }
            else if (DisplayStyle == NotificationDisplayStyle.AUDIO)
            {
                System.Media.SystemSounds.Question.Play();
            }
        }
    }


    /// <summary>
    /// Service class for notification to inform applications that quality definitions have changed,
    /// classification of detected outliers has occurred, and to request updates of pass/fail status
    /// for specific data sets.
    /// </summary>
    public class QAQCConsumer : DataClient
    {
        #region Private Member Variables
        private InvokeQueue<bool> _registerQueue;
        private InvokeQueue<bool> _deregisterQueue;
        private InvokeQueue<HistoricalResponse> _historicalQueue;


        /// <summary>
        /// Registration arrays are kept by reference. Contains and Remove use reference equality on
        /// arrays, so the same array instance is stored only once, while a new array with the same
        /// ids is stored as a separate entry. The list is typed as object, and only SourceId[]
        /// entries are replayed on reconnect.
        /// </summary>
        private List<object> _registered = new List<object>();

        private IDisposable _onObservationMadeHandler = null;
        private IDisposable _onQualityDefinitionChangedHandler = null;
        #endregion

        /// <summary>
        /// Constructor for QAQC consumer, client service for QAQC responses in real time, and query requests
        /// requiring server computation of data quality.
        /// </summary>
        /// <param name="clientName">Name of client, it can be anything and is effectively ignored</param>
        /// <param name="baseUrl">Uri to web service host</param>
        /// <param name="hubName">Name of hub, also ignored</param>
        public QAQCConsumer(string clientName, string baseUrl = "https://localhost", string hubName = "QAQCHub") : base(baseUrl, hubName, clientName)
        {

        }

        /// <summary>
        /// Client connection process for QAQC service, connects to Web Service Hub and registers for information
        /// via the OnObservationMade and OnQualityDefinitionChanged events.  OnObservationMade will receive observations
        /// with updated pass/fail status, and OnQualityDefinitionChanged receive notifications of changes to QC (qaqc) definitions
        /// </summary>
        /// <returns>Task can be waited on</returns>
        public async override Task Connect()
        {
            // Queues are created before the base connection, so they already exist when Register
            // is called straight after Connect or when a reconnect replays registrations.
            SetupQueues();

            await base.Connect();

            if (Hub != null)
            {
                // Each subscription is disposed before it is replaced, so a repeated Connect
                // leaves exactly one handler per hub method.
                _onObservationMadeHandler?.Dispose();
                // The hub method name and the Observation payload type must match the server's
                // call.
                _onObservationMadeHandler = Hub.On<Observation>("OnObservationMade", (obs) => OnObservationMadeReceived(new ObservationEventArgs() { Observation = obs }));

                _onQualityDefinitionChangedHandler?.Dispose();
                _onQualityDefinitionChangedHandler = Hub.On<SourceId>("OnDataSourceChanged", (src) => OnQualityDefinitionChangedReceived(new DataSourceChangedEventArgs() { ChangedSource = src }));
                
                Logger.Trace("Registered OnObservationMade, OnQualityDefinitionChangedReceived");
            }
        }

        /// <summary>
        /// Queues for sequencing synchronous and asynchronous method requests in Hub
        /// </summary>
        private void SetupQueues()
        {
            // Queues are built only once. A second Connect reuses the running queues instead of
            // adding a duplicate set to InvokeQueues and starting them again.
            if (_registerQueue != null) return;

            // All three queues use the same CancellationToken and the same 10000 value, so
            // cancelling the client stops all of them together.
            _registerQueue = new InvokeQueue<bool>(this, CancellationToken, "RegisterQueue", 10000);
            _deregisterQueue = new InvokeQueue<bool>(this, CancellationToken, "DeRegisterQueue", 10000);
            _historicalQueue = new InvokeQueue<HistoricalResponse>(this, CancellationToken, "historicalQueue", 10000);

            // Every queue is added to the shared InvokeQueues list and then started. Any queue
            // left out of this list is never started by this method.
            InvokeQueues.AddRange(new IInvokeQueue[] { _deregisterQueue, _historicalQueue, _registerQueue });
            InvokeQueues.ForEach(x => x.Start(true));
        }

        /// <summary>
        /// Register the Client, (this) instance, to receive updated DataQuality determinations for the specified sources/sensor,
        /// and also to recieve all observations previously classified, including those specified sources/sensors
        /// </summary>
        /// <param name="ids">Set of sources to register for</param>
        /// <param name="callback">Optional callback to invoke upon completion of the eventual registration process</param>
        public virtual void Register(SourceId[] ids, Action<bool> callback)
        {
            // The id array is recorded only inside the completion callback, after the queued hub
            // call has finished. A registration that never completes is therefore not replayed on
            // reconnect.
            _registerQueue.SendInvokeToQueue("RegisterQAQCClient", new object[] {ids}, (x) => 
            {
                lock (_registered)
                if (!_registered.Contains(ids))
                    _registered.Add(ids);
                // The callback is optional; replays from Conn_Reconnected pass null.
                callback?.Invoke(x);
            });
        }

        public virtual void Deregister(SourceId[] ids)
        {
            // The id array is dropped from the replay list only after the hub call completes, and
            // only when it is the same array instance that was registered.
            _deregisterQueue.SendInvokeToQueue("DeregisterQAQCClient", new object[] {ids}, (x) => 
            {
                lock (_registered)
                _registered.Remove(ids);
            });
        }

        /// <summary>
        /// Request to information for a specific set previously classified, but not previously sent
        /// </summary>
        /// <param name="request">A DataSetRequest inidicating the specific time/data set requested</param>
        /// <param name="callback">A callback with the response populated</param>
        public void RequestHistoricalData(DatasetRequest request, Action<HistoricalResponse> callback)
        {
            // The callback receives the result that the historical queue produces for this
            // request.
            _historicalQueue.SendInvokeToQueue("RequestDataSet", new object[] { request }, callback);
        }

        #region Event Handlers
        /// <summary>
        /// Event for when an observation has been made
        /// </summary>
        public event EventHandler<ObservationEventArgs> ObservationMade;

        /// <summary>
        /// Event for when a Qaqc definition has changed
        /// </summary>
        public event EventHandler<DataSourceChangedEventArgs> QualityDefinitionChanged;
        #endregion

        #region Protected Event Launcher Methods
        private void OnObservationMadeReceived(ObservationEventArgs e)
        {
            ObservationMade?.Invoke(this, e);
        }

        private void OnQualityDefinitionChangedReceived(DataSourceChangedEventArgs e)
        {
            QualityDefinitionChanged?.Invoke(this, e);
        }
        #endregion
        
        /// <summary>
        /// After a reconnect the server-side registrations are sent again. Each recorded array goes
        /// back through the register queue with no callback, so replays stay in order with other
        /// queued registrations.
        /// </summary>
        protected override void Conn_Reconnected()
        {
 	         base.Conn_Reconnected();

             Logger.Trace("Re-registering after disconnect");

             object[] regs;
             lock (_registered) regs = _registered.ToArray();
             foreach (var reg in regs)
             {
                 // Only SourceId[] entries are replayed; any other object in the list is skipped.
                 if (reg is SourceId[])
                     Register(reg as SourceId[], null);
             }
        }
    }

    /// <summary>
    /// Class to respond to changes to templates.  When connected, it monitors
    /// updates to the CFE template cache.  Templates to be watched are opened
    /// and closed with the OpenTemplate and CloseTemplate methods.
    /// </summary>
    public class TemplateConsumer : DataClient
    {
        #region Events
        /// <summary>
        /// The on template added event handler
        /// </summary>
        public event EventHandler<Guid> OnTemplateAdded;
        /// <summary>
        /// The on template updated event handler
        /// </summary>
        public event EventHandler<Guid> OnTemplateUpdated;
        /// <summary>
        /// The on template invalidated event handler
        /// </summary>
        public event EventHandler<Guid> OnTemplateInvalidated;
        /// <summary>
        /// The on template deleted event handler
        /// </summary>
        public event EventHandler<Guid> OnTemplateDeleted;
        #endregion

        #region Private Members
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private IDisposable _onTemplateUpdatedHandler = null;
        private IDisposable _onTemplateInvalidatedHandler = null;
        private IDisposable _onTemplateDeletedHandler = null;
        private IDisposable _onTemplateAddedHandler = null;
        #endregion

        /// <summary>
        /// The TemplateConsumer is a client-side datasource that monitors the CFE cache to determine 
        /// whether or not a new version has been cached with updated items, or a updated in place
        /// </summary>
        /// <param name="clientName">The name of the client making this consumption call</param>
        /// <param name="baseUrl">The base url to the web services endpoint</param>
        /// <param name="hubName">The name of the SignalR Data Hub to listen to for updated Template/Cache messages</param>
        public TemplateConsumer(string clientName, string baseUrl = "https://localhost", string hubName = "TemplateHub") : base(baseUrl, hubName, clientName) { }

        /// <summary>
        /// Asynchronous client connection code to be attached to the web service hub to monitor for the OnTemplateChanged event.
        /// </summary>
        /// <returns>A task which can be Awaited upon.</returns>
        public async override Task Connect()
        {
            await base.Connect();

            if (Hub != null)
            {
                _logger.Trace("Signing up for template change handler");
                // Disposing first keeps one handler per template event across repeated Connect
                // calls. The same pattern follows for the other three events.
                _onTemplateUpdatedHandler?.Dispose();
                // The event argument is the template Guid sent by the server.
                _onTemplateUpdatedHandler = Hub.On<Guid>("OnTemplateUpdated", (templateID) => { OnTemplateUpdated?.Invoke(this, templateID); });

                _onTemplateInvalidatedHandler?.Dispose();
                _onTemplateInvalidatedHandler = Hub.On<Guid>("OnTemplateInvalidated", (templateID) => { OnTemplateInvalidated?.Invoke(this, templateID); });

                _onTemplateDeletedHandler?.Dispose();
                _onTemplateDeletedHandler = Hub.On<Guid>("OnTemplateDeleted", (templateID) => { OnTemplateDeleted?.Invoke(this, templateID); });

                _onTemplateAddedHandler?.Dispose();
                _onTemplateAddedHandler = Hub.On<Guid>("OnTemplateAdded", (templateID) => { OnTemplateAdded?.Invoke(this, templateID); });
            }
        }

        /// <summary>
        /// This method notifies the Data service to begin monitoring changes to the specified template
        /// and prevent deletion of the same template.
        /// </summary>
        /// <param name="templateId">The Guid identifying the template to monitor.</param>
        /// <returns>The task associated with the asynchronous processing on the server.</returns>
        public async Task OpenTemplate(Guid templateId)
        { if (Hub != null) await Hub.Invoke("OpenTemplate", templateId); }

        /// <summary>
        /// This method notifies the Data service to cease monitoring changes to the specified template.
        /// </summary>
        /// <param name="templateId">The Guid identifying the template to monitor.</param>
        /// <returns>The task associated with the asynchronous processing on the server.</returns>
        public async Task CloseTemplate(Guid templateId)
        { if (Hub != null) await Hub.Invoke("CloseTemplate", templateId); }

    }

    /// <summary>
    /// Client consumer set of functionality one can use to interact with CFE configuration services.
    /// More specifically, the ones that deal with requests for the lastest configuration to help
    /// synchronize the current temporal state of the system.
    /// </summary>
    public class ConfigConsumer : DataClient
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private IDisposable _onPublishedConfigurationHandler = null;
        private IDisposable _runFsdbSynchronizationHandler = null;
        private IDisposable _onSavedQaqcHandler = null;

        /// <summary>
        /// Client consumer to connect to the CALLAREL.DataManager.Config service to retrieve the latest configuration from the server.
        /// </summary>
        /// <param name="clientName">The (friendly) name of the client requesting for the current configuration</param>
        /// <param name="baseUrl">The base url for the endpoint service (don't include a trailing /)</param>
        /// <param name="hubName">The name of the hub providing configuration data</param>
        public ConfigConsumer(string clientName, string baseUrl = "https://localhost", string hubName = "ConfigHub") : base(baseUrl, hubName, clientName) { }

        /// <summary>
        /// Asynchronous method to get notified of a publish event, associated in the client class to a published method.
        /// </summary>
        /// <returns>An asynchonous task to await connection initialization</returns>
        public async override Task Connect()
        {
            await base.Connect();

            if (Hub != null)
            {
                _logger.Trace("Signing up for publish handler");
                // Disposing first keeps one publish handler across repeated Connect calls. The
                // same applies to the two handlers below.
                _onPublishedConfigurationHandler?.Dispose();
                _onPublishedConfigurationHandler = Hub.On<PublishInfo>("OnPublishedConfiguration", (info) =>
                {
                    _logger.Trace("CFE publish detected inside ConfigConsumer - OnPublishedConfiguration called");

                    // Select is deferred, so Guid.Parse runs only when a subscriber enumerates
                    // Added, Deleted, Modified or Breaking. A malformed id then throws
                    // FormatException inside the subscriber, not here. A null array throws
                    // ArgumentNullException here instead, before the event is raised.
                    var e = new PublishedConfigurationArgs()
                    {
                        XmlReleaseId = info.xmlReleaseId,
                        Added = info.added.Select(Guid.Parse),
                        Deleted = info.deleted.Select(Guid.Parse),
                        Modified = info.modified.Select(Guid.Parse),
                        Breaking = info.breaking.Select(Guid.Parse),
                        ConfigurationXmlUrl = info.configurationUrl,
                        DeltaXmlUrl = info.deltaUrl
                    };

                    OnPublishedConfiguration(e);
                });

                _logger.Trace("Signing up for Run FSDB Synchronization handler");
                _runFsdbSynchronizationHandler?.Dispose();
                // This handler takes no arguments, so the server must call the method with no
                // parameters.
                _runFsdbSynchronizationHandler = Hub.On("RunFsdbSynchronization", () =>
                {
                    _logger.Trace("FSDB Synchronization Start Requested in ConfigConsumer - RunFsdbSynchronization called");
                    RunFsdbSynchronization();
                });

                // Listen for the event when QAQC definitions are saved.
                _onSavedQaqcHandler?.Dispose();
                // This handler takes no payload; subscribers receive only an empty EventArgs.
                _onSavedQaqcHandler = Hub.On("OnQaqcSaved", () => {
                    _logger.Trace("QAQC definitions were saved.");
                    OnQaqcSaved();
                });
            }
        }

        /// <summary>
        /// Simple request to retrieve the value of the application configuration setting requested if possible.
        /// </summary>
        /// <param name="areaName">The friendly or intution name for the setting group or area</param>
        /// <param name="settingName">The name of the setting desired</param>
        /// <returns>A string representation of the stored application setting (which gets parsed in the service for safety).</returns>
        public async Task<string> ApplicationSetting(string areaName, string settingName)
        {
            // Without a hub this returns null, so callers cannot tell an unavailable hub from a
            // setting whose stored value is null.
            if (Hub != null)
            {
                var settingValue = await Hub.Invoke<string>("ApplicationSetting", areaName, settingName);
                return settingValue;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Method to request CFE data serialized as XML
        /// </summary>
        /// <param name="releaseId">The identifier of the configuration release requested - if null, returns the latest version</param>
        /// <returns>An XML document representing the CFE configuration dating as of the Release sent</returns>
        public XDocument GetConfigurationRelease(Guid? releaseId = null)
        {
            _logger.Info("Requesting configuration release {0}", releaseId);
            string url = BaseUrl + "Config/Api/ConfigurationXml";
            if (releaseId != null)
            {
                // Format "D" writes the Guid as 32 hex digits in hyphen-separated groups, for
                // example "?id=00000000-0000-0000-0000-000000000000" shape.
                url += "?id=" + releaseId.Value.ToString("D");
            }

            XDocument xdoc;
            try
            {
                // This blocks the calling thread until the download finishes. Any failure inside
                // the task reaches the catch as an AggregateException wrapping the original error.
                xdoc = Task.Run(() =>
                {
                    var req = WebRequest.Create(url);         // Create a request for the URL.
                    // GetResponse throws WebException for error HTTP status codes, so only
                    // successful responses reach the logging and parsing below.
                    var resp = req.GetResponse();
                    _logger.Trace("Configuration request result code {0}", ((HttpWebResponse)resp).StatusDescription);
                    Stream respStream = resp.GetResponseStream();                       // Get the stream associated with the response.                        
                    // The whole XML document is read from the stream before the response is
                    // closed. If the body is not valid XML, Load throws and the response is left
                    // open.
                    XDocument valXDoc = XDocument.Load(respStream); // Load the XML document
                    resp.Close();
                    return valXDoc;
                }).Result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to retrieve configuration release id {0}", releaseId);
                // The error is logged and then rethrown unchanged, so callers still see the
                // original exception.
                throw;
            }
            return xdoc;
        }

        /// <summary>
        /// Method to request CFE delta data serialized as XML
        /// </summary>
        /// <param name="releaseId">The identifier of the configuration release requested - if null, returns the latest version</param>
        /// <returns>An XML document representing the CFE configuration delta as of the Release sent</returns>
        public XDocument GetConfigurationDelta(Guid? releaseId = null)
        {
            _logger.Info("Requesting configuration release {0}", releaseId);
            // Same URL rule as GetConfigurationRelease; only the DeltaXml path differs.
            string url = BaseUrl + "Config/Api/DeltaXml";
            if (releaseId != null)
            {
                url += "?id=" + releaseId.Value.ToString("D");
            }

            XDocument xdoc;
            try
            {
                // Blocks until the delta is downloaded. Failures arrive wrapped in an
                // AggregateException.
                xdoc = Task.Run(() =>
                {
                    var req = WebRequest.Create(url);         // Create a request for the URL.
                    var resp = req.GetResponse();
                    _logger.Trace("Configuration request result code {0}", ((HttpWebResponse)resp).StatusDescription);
                    Stream respStream = resp.GetResponseStream();                       // Get the stream associated with the response.                        
                    XDocument valXDoc = XDocument.Load(respStream); // Load the XML document
                    resp.Close();
                    return valXDoc;
                }).Result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to retrieve configuration release id {0}", releaseId);
                throw;
            }
            return xdoc;
        }


        /// <summary>
        /// Event handler delegate to encapsulate the info needed on events for publish configuration
        /// </summary>
        /// <param name="sender">The object that signalled the event taking place.</param>
        /// <param name="e">Arbitrary type based additional information broadcast with this event</param>
        public delegate void ConfigurationPublishedHandler(object sender, PublishedConfigurationArgs e);

        #region Public Events
        /// <summary>
        /// The event to subscribe to for any new configuration changes.  Will deliver an object of type PublishedConfigurationArgs with the metadata
        /// associated with this update
        /// </summary>
        public event EventHandler<PublishedConfigurationArgs> ConfigurationPublished;

        /// <summary>
        /// The event to subscribe for of any Run FSDB Synchronization requests.
        /// </summary>
        public event EventHandler RunFsdbSyncRequested;

        /// <summary>
        /// The event to subscribe for of any QAQC definition saving event.
        /// </summary>
        public event EventHandler QaqcSaved;
        #endregion

        #region Protected Event Launcher
        private void OnPublishedConfiguration(PublishedConfigurationArgs e)
        {
            ConfigurationPublished?.Invoke(this, e);
        }

        private void RunFsdbSynchronization()
        {
            RunFsdbSyncRequested?.Invoke(this, new EventArgs());
        }

        private void OnQaqcSaved()
        {
            QaqcSaved?.Invoke(this, new EventArgs());
        }
        #endregion
    }

    /// <summary>
    /// Property names are lower case to match the field names in the payload of the
    /// OnPublishedConfiguration hub message.
    /// </summary>
    public class PublishInfo
    {
        public Guid xmlReleaseId { get; set; }
        /// <summary>
        /// Ids arrive as strings and are parsed to Guid only when the lists in
        /// PublishedConfigurationArgs are enumerated.
        /// </summary>
        public string[] added { get; set; }
        public string[] deleted { get; set; }
        public string[] modified { get; set; }
        public string[] breaking { get; set; }
        public string configurationUrl { get; set; }
        public string deltaUrl { get; set; }
    }
}
