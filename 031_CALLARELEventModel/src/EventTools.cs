/*
 * Connects an event server to two SignalR hubs under the same configured base URL: notifications
 * go out through an EventProvider on "EventHub" and sensor observations arrive through a
 * DataConsumer on "DataHub". Open must run before any Send method or RegisterForDataFeeds, because
 * both clients are created there; the event hub's first connect is waited on while the data hub
 * connects in the background. Arriving observations are cached per source ID and re-raised to
 * SensorObservationMade subscribers, and fault or restore messages go to the reference data
 * sources. Close cancels both clients and Dispose also disposes them.
 */
using NLog;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.DataManagerModel;
using CALLAREL.EventModel.ViewModels.Feedback;
using CALLAREL.EventModel.ViewModels.Participation;
using CALLAREL.EventModel.WCF;
using CALLAREL.Exceptions;
using CALLAREL.Extensions;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Models;
using CALLAREL.Parsing.Observations;
using CALLAREL.TemplateManagerModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace CALLAREL.EventModel {
    /// <summary>
    /// One instance serves both directions: it is the inbound sensor feed and the outbound client
    /// notifier.
    /// </summary>
    public class EventSignalRManager : ISensorDataFeed, IEventClientNotifier, IDisposable {


        /// <summary>
        /// Outbound client; null until Open runs OpenEventProvider.
        /// </summary>
        private EventProvider _eventProvider;

        /// <summary>
        /// Inbound client; OpenDataConsumer assigns it before its first await, so it is non-null
        /// once Open returns, even while it is not yet connected.
        /// </summary>
        private DataConsumer _datahubClient;

        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Receives the fault and restore calls for reference message definitions reported by the
        /// data hub.
        /// </summary>
        private IReferenceDataSources _refDataSources;

        public EventSignalRManager(IReferenceDataSources refDataSources) {
            _refDataSources = refDataSources;
        }

        /// <summary>
        /// Latest observation per source ID. RegisterForDataFeeds seeds each ID with null, so
        /// GetLatestSensorValue returns null both for an unknown ID and for a registered source
        /// with no reading yet.
        /// </summary>
        ConcurrentDictionary<Guid, Observation> _dataValues = new ConcurrentDictionary<Guid, Observation>();


        //Manages all the interactions with the other SignalR applications
        private event EventHandler<Observation> _sensorObservationMade;

        /// <summary>
        /// Add and remove lock on _dataValues so that two threads subscribing at once do not lose
        /// each other's handler when the delegates are combined.
        /// </summary>
        event EventHandler<Observation> ISensorDataFeed.SensorObservationMade {
            add { lock (_dataValues) { _sensorObservationMade += value; } }
            remove { lock (_dataValues) { _sensorObservationMade -= value; } }
        }

        /// <summary>
        /// Becomes true once the event hub connects, either inside Open or later from the
        /// background retry; it says nothing about the data hub.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Pause between failed connect attempts in connectWithRetries.
        /// </summary>
        private static readonly TimeSpan HubRetryPause = TimeSpan.FromSeconds(10);

        public void Open (bool isEventManager = false) {

            _logger.Debug("Opening SignalR Event Provider");
            // Waits for the first attempt on the event hub; if it fails, the attempts go on in the
            // background.
            OpenEventProvider(isEventManager);                  //blocking.

            _logger.Debug("Opening SignalR Data Consumer");
            // Async void, so Open returns before the data hub connects; it retries until it does.
            OpenDataConsumer();                   //not waiting...hmmm

            _logger.Info("SignalR connections established");
        }

        public void Close() {

            // Stop any ongoing requests
            _logger.Info("Closing SignalR connections.");
            // Each client is cancelled in its own try, so a failure in one, including a null
            // client when Open never ran, is only logged and the other is still cancelled.
            try { _eventProvider.Cancel(); }
            catch (Exception ex) { _logger.Warn(ex, "Error canceling event hub provider interface"); }

            try {
                // Removing handlers that were never attached, because the data hub had not yet
                // connected, does nothing.
                _datahubClient.ObservationMade -= _datahubClient_ObservationMade;
                _datahubClient.RefSourceMessageFaulted -= _datahubClient_RefSourceMessageFaulted;
                _datahubClient.RefSourceMessageRestored -= _datahubClient_RefSourceMessageRestored;
                _datahubClient.Cancel();
            } catch (Exception ex) { _logger.Warn(ex, "Error canceling data hub consumer interface"); }

        }

        /// <summary>
        /// Close runs first so both clients are cancelled and unsubscribed before they are
        /// disposed; each dispose has its own try so one failure does not skip the other.
        /// </summary>
        public void Dispose()
        {

            // Perform a little cleanup
            this.Close();

            // Free up memory (as early as possible)
            try { _eventProvider.Dispose(); }
            catch (Exception ex) { _logger.Warn(ex, "Error disposing of event hub provider interface"); }

            try { _datahubClient.Dispose(); }
            catch (Exception ex) { _logger.Warn(ex,"Error disposing of data hub consumer interface"); }

        }

        /// <summary>
        /// This and each Send method below pass their arguments unchanged to the matching
        /// EventProvider invoke method, so all of them fail if Open has not created the provider.
        /// </summary>
        public void WriteToClientDiagnosticsLog(Guid eventID, DateTime timeStamp, int source, int msgLevel, String computer, String username, String msg)
        {
            _eventProvider.InvokeWriteToClientDiagnosticsLog(eventID, timeStamp, source, msgLevel, computer, username, msg);
        }

        public void SendOutputUpdated(Guid eventID, Guid outputID, bool isEnabled, int rowCount)
        {
            _eventProvider.InvokeOutputStateChanged(eventID, outputID, isEnabled, rowCount);
        }

        public void SendMetaItemUpdated(Guid eventID, string computerSrc, String usrID, String usrName, Guid miID, string newVal, DateTime timeStamp) {
            _eventProvider.InvokeSendOnMetaItemUpdated(eventID, computerSrc, usrID, usrName, miID, newVal, timeStamp);
        }

        public void SendManualTriggersIsEnabledChanged(Guid eventID, IEnumerable<Tuple<Guid, bool>> triggersToChange)
        {
            _eventProvider.InvokeSendManualTriggersIsEnabledChanged(eventID, triggersToChange);
        }

        public void SendManualTriggerNameChanged(Guid eventID, Guid triggerID, string newName)
        {
            _eventProvider.InvokeSendManualTriggerNameChanged(eventID, triggerID, newName);
        }


        public void SendManualTriggerActionEnabledChanged(Guid eventID, Guid triggerID, bool isEnabledByAction)
        {
            _eventProvider.InvokeSendManualTriggerActionEnabledChanged(eventID, triggerID, isEnabledByAction);
        }

        public void SendManualTriggerVisibilityChanged(Guid eventID, Guid triggerID, bool isVisible)
        {
            _eventProvider.InvokeSendManualTriggerVisibilityChanged(eventID, triggerID, isVisible);
        }

        public void SendManualTriggerPressed(Guid eventID, Guid manualTriggerID, string manualTriggerName, DateTime timestamp, string username, string computer)
        {
            _eventProvider.InvokeSendManualTriggerPressed(eventID, manualTriggerID, manualTriggerName, timestamp, username, computer);
        }

        public void SendProgressBarUpdated(Guid eventID, Guid pbID, int newValue)
        {
            _eventProvider.InvokeSendProgressBarUpdated(eventID, pbID, newValue);
        }

        public void SendEventTimerUpdated(Guid eventID, Guid timerID, string newValue, bool exceedsUpperLimit)
        {
            _eventProvider.InvokeSendEventTimerUpdated(eventID, timerID, newValue, exceedsUpperLimit);
        }

        public void SendEventAlarmTriggered(EventAlarm alertDetails)
        {
            _eventProvider.InvokeSendEventAlarmTriggered(alertDetails);
        }

        public void SendEventAlarmAcknowledged(Guid eventID, Guid alarmModelID) {
            _eventProvider.InvokeSendEventAlarmAcknowledged(eventID, alarmModelID);
        }

        public void SendPlayAudioTriggered(Guid eventID, string filename)
        {
            _eventProvider.InvokeSendPlayAudioTriggered(eventID, filename);
        }

        public void SendEventDataFilesCreated(Guid templateID, Guid eventID)
        {
            _eventProvider.InvokeEventDataFilesCreated(templateID, eventID);
        }

        public void RegisterForDataFeeds(SourceId[] sources)
        {
            // Sources with an empty Guid are dropped before they are cached or registered; a null
            // array throws here.
            sources = sources.Where(curSrc => curSrc.Id != Guid.Empty).ToArray();

            foreach (var source in sources) {
                // TryAdd leaves an existing entry alone, so registering a source again keeps its
                // last observation rather than resetting it to null.
                _dataValues.TryAdd(source.Id, null);
            }

            // The callbacks only log. This call can come before the data hub has finished
            // connecting, because Open does not wait for it.
            _datahubClient.Register(sources, (b) => this._logger.Trace("Registered sources for event with data hub"));
            _datahubClient.RegisterForSourceMessageFaultChanged((b) => this._logger.Trace("Registered for reference source message fault changed events with data hub"));

        }

        public Observation GetLatestSensorValue(Guid id) {
            Observation resObservation;        
            _dataValues.TryGetValue(id, out resObservation);
            return resObservation;
        }


        private void _datahubClient_ObservationMade(object sender, ObservationEventArgs e) {
            Observation curObs = e.Observation;
            // The cache is written before subscribers are raised.
            _dataValues.TryAddOrUpdate(curObs.Source.Id, curObs);
            // The null-conditional skips the raise when no one has subscribed.
            _sensorObservationMade?.RaiseOnDifferentThread(this, curObs);
        }

        //These exist to record the faulted state in the actual local database. ..
        //assumes there is thread safety here...
        private void _datahubClient_RefSourceMessageFaulted(Guid messageDefinitionID) {
            _refDataSources.SetFaulted(messageDefinitionID);
        }

        private void _datahubClient_RefSourceMessageRestored(Guid messageDefinitionID) {
            _refDataSources.RestoreFaulted(messageDefinitionID);
        }

        #region Open Connections to CALLAREL Signal R services

        private void LogConnectionProblem(String description)
        {
            _logger.Error("Error from Event Hub provider: {0}", description);
        }

        /// <summary>
        /// Logged at Fatal with the method name, the comma-joined arguments and the message of a
        /// queued call that could not be sent.
        /// </summary>
        private void LogFailedQueueCall(FailedQueuedCallEventArgs args)
        {
            this._logger.Fatal(args.Exception, "Unable to send observation to Event hub via {0} with arguments {1} due to {2}", args.Method, string.Join(",", args.Arguments), args.Message);
        }

        private void OpenEventProvider (bool isEventManager) {

            // The same key supplies the base URL for both hubs; only the hub name differs.
            string localUrl = ConfigurationManager.AppSettings["Events.HubBaseUrl"];

            _eventProvider = new EventProvider("EventLogger.EventSignalRManager", localUrl, "EventHub", isEventManager);

            // Handlers are attached before Connect so errors during the first attempt are logged
            // too.
            _eventProvider.ConnectionClosed += () => LogConnectionProblem("Event hub connection unexpectedly closed");
            _eventProvider.ConnectionError += (e) => LogConnectionProblem("Event hub connection error: " + e.ToString());
            _eventProvider.FailedQueuedCall += LogFailedQueueCall;

            // The first attempt is waited for. While the hub is down (the web app may start
            // later), the attempts go on in the background, and IsOpen stays false until one
            // connects.
            try {
                // Wait wraps a failure in AggregateException; only a
                // CALLARELHubConnectionException inside it is caught, so any other failure escapes
                // Open.
                _eventProvider.Connect().Wait();
                IsOpen = true;
            }
            catch (AggregateException e) when (e.InnerException is CALLARELHubConnectionException) {
                _logger.Error(e.InnerException);
                // Not awaited: Open returns with IsOpen still false, and the task sets it once
                // connectWithRetries returns.
                Task.Run(async () => { await connectWithRetries(_eventProvider); IsOpen = true; });
            }
           
        }

        /// <summary>
        /// Tries the hub again every HubRetryPause until it connects or the link is closed.
        /// </summary>
        private async Task connectWithRetries(DataClient client) {
            // Cancellation is checked before each attempt, so the loop ends on the first
            // successful connect or once the client's token is cancelled.
            while (!client.CancellationToken.IsCancellationRequested) {
                try {
                    await client.Connect();
                    return;
                }
                catch (CALLARELHubConnectionException e) {
                    _logger.Warn("{0} Retrying in {1} s.", e.Message, HubRetryPause.TotalSeconds);
                }
                // Runs after every failed attempt: three failures followed by a success take about
                // 30 s plus the connect time.
                await Task.Delay(HubRetryPause);
            }
        }

        /// <summary>
        /// Runs synchronously up to the first await inside connectWithRetries and then hands
        /// control back to Open.
        /// </summary>
        private async void OpenDataConsumer() {

            string url = ConfigurationManager.AppSettings["Events.HubBaseUrl"];

            _datahubClient = new DataConsumer("EventLogger.EventSignalRManager", url, "DataHub");

            _datahubClient.ConnectionClosed += () => LogConnectionProblem("Data hub connection unexpectedly closed");
            _datahubClient.ConnectionError += (e) => LogConnectionProblem("Data hub connection error: " + e.ToString());

            // Retried until it connects, so no exception leaves this async void method.
            await connectWithRetries(_datahubClient);
            // Handlers are attached only after the connect succeeds, so no observation is cached
            // or raised before then.
            _datahubClient.ObservationMade += _datahubClient_ObservationMade;

            //This allows us to detect that we need to use the fallback/secondary local database for reference data
            //set all faulted items to the correct faulted state
            _datahubClient.RefSourceMessageFaulted += _datahubClient_RefSourceMessageFaulted;
            _datahubClient.RefSourceMessageRestored += _datahubClient_RefSourceMessageRestored;
        }

        #endregion
    }

    namespace ViewModels.Feedback
    {
        /// <summary>
        /// Details of one manual trigger press, the same values that SendManualTriggerPressed
        /// carries.
        /// </summary>
        public class ButtonPressViewModel
        {
            public Guid EventID {get;set;}
            public Guid ManualTriggerID {get;set;}
            public string ButtonName {get;set;}
            public DateTime ButtonPressTimestamp {get;set;}

            public string PressedByUserName {get;set;}

            public string ComputerName {get;set;}

        }
    }

    namespace ViewModels.Management {
        public class EventOverviewItem
        {
            public Guid TemplateID { get; set; }
            public Guid EventID { get; set; }

            /// <summary>
            /// "{0:u}" gives the universal sortable date/time pattern, and it applies in edit mode
            /// as well.
            /// </summary>
            [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:u}")]
            public DateTime DateStarted { get; set; }

            [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:u}")]
            public DateTime? DateEnded { get; set; }

            /// <summary>
            /// Derived rather than stored: an event with no end date counts as running.
            /// </summary>
            public bool IsRunning {
                get {return !this.DateEnded.HasValue;}
            }

            public bool IsDataCompilationUnderway { get; set; }  //if event is recent, then check active tables

            public bool EventResultDataExists { get; set; }  //if not recent, can check to see if event data exists

            public int NumberParticipants {get;set;}
        }

    }


}
