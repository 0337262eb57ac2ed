/*
 * Sends event-related calls to a SignalR hub through one queue instead of invoking the hub
 * directly. Connect creates and starts that queue once, adds it to the base client's InvokeQueues
 * and forwards its failures to this class's FailedQueuedCall. It then connects and, for an event
 * manager, queues a registration call. Every other public method only pushes a hub method name and
 * argument array onto the queue. Because the queue field is null until the first Connect, none of
 * them may be called before then. EventAlarm is the data contract carried by
 * InvokeSendEventAlarmTriggered.
 */
using System;
using System.Collections.Generic;
using NLog;
using CALLAREL.NotificationModel;
using System.Threading;
using System.Threading.Tasks;
using CALLAREL.DataManagerModel;
using Microsoft.AspNet.SignalR.Client.Hubs;
using Microsoft.AspNet.SignalR.Client;
using System.Net.Http;
using CALLAREL.Units;
using CALLAREL.DataDisseminationModel;
using System.Runtime.Serialization;


namespace CALLAREL.DataManager.Client.Provider
{
    public class EventProvider : DataClient
    {
        /// <summary>
        /// Created lazily in Connect and kept for the life of this object, so later Connect calls
        /// reuse the same queue.
        /// </summary>
        private InvokeQueue<bool> _observationQueue;
        private bool _isEventManager = false;

        public EventProvider(string clientName, string baseUrl = "https://localhost", string hubName = "EventHub", bool isEventManager = false) : base(baseUrl, hubName, clientName)
        {
            _isEventManager = isEventManager;
        }

        #region SignalR Communications
        // Client side calls to Hub
        public override async Task Connect()
        {
            // The null check stops a second Connect from building another queue, adding it to
            // InvokeQueues again or subscribing OnFailedQueuedCall twice.
            if (_observationQueue == null)
            {
                // The queue is built with this client and the base class's CancellationToken
                // before base.Connect runs, so calls can be queued as soon as Connect returns.
                _observationQueue = new InvokeQueue<bool>(this, CancellationToken, "EventDataProducerQueue", 10000);
                _observationQueue.Start(true);
                _observationQueue.FailedQueuedCall += OnFailedQueuedCall;
                InvokeQueues.Add((IInvokeQueue)_observationQueue);
            }

            await base.Connect();

            // Registration is queued on every Connect, not just the first, whenever the client was
            // constructed with isEventManager set.
            if (_isEventManager)
                InvokeRegisterAsEventManager();
        }

        /// <summary>
        /// Subscribers receive every FailedQueuedCallEventArgs raised by the queue, relayed by
        /// OnFailedQueuedCall.
        /// </summary>
        public event Action<FailedQueuedCallEventArgs> FailedQueuedCall;
        private void OnFailedQueuedCall(FailedQueuedCallEventArgs failedQueuedCallEventArgs)
        {
            FailedQueuedCall?.Invoke(failedQueuedCallEventArgs);
        }

        private void InvokeRegisterAsEventManager()
        {
            // The hub method takes no arguments, so an empty array is sent.
            _observationQueue.SendInvokeToQueue("RegisterAsEventManager", new object[0]);
        }

        public void InvokeWriteToClientDiagnosticsLog(Guid eventID, DateTime timeStamp, int source, int msgLevel, string computer, string username, string msg)
        {
            _observationQueue.SendInvokeToQueue("WriteToClientDiagnosticsLog", new object[] { eventID, timeStamp, source, msgLevel, computer, username, msg });
        }

        public void InvokeOutputStateChanged(Guid eventID, Guid outputID, bool isEnabled, int rowCount)
        {
            _observationQueue.SendInvokeToQueue("SendOutputUpdated", new object[] { eventID, outputID, isEnabled, rowCount });
        }

        public void InvokeSendOnMetaItemUpdated(Guid eventID, string computerSrc, string usrID, string usrName, Guid miID, string newVal, DateTime timeStamp)
        {
            _observationQueue.SendInvokeToQueue("SendOnUpdateMetaItem", new object[] { eventID, computerSrc, usrID, usrName, miID, newVal, timeStamp });
        }

        public void InvokeSendManualTriggersIsEnabledChanged(Guid eventID, IEnumerable<Tuple<Guid, bool>> triggersToChange)
        {
            // Here triggersToChange comes first and eventID second, unlike the other calls, which
            // lead with eventID. Each array must match the hub method's parameter order.
            _observationQueue.SendInvokeToQueue("SendManualTriggersIsEnabledChanged", new object[] { triggersToChange, eventID });
        }



        public void InvokeSendManualTriggerNameChanged(Guid eventID, Guid triggerID, string newName)
        {
            _observationQueue.SendInvokeToQueue("SendManualTriggerNameChanged", new object[] { eventID, triggerID, newName });
        }

        public void InvokeSendManualTriggerActionEnabledChanged(Guid eventID, Guid triggerID, bool isEnabledByAction)
        {
            _observationQueue.SendInvokeToQueue("SendManualTriggerActionEnabledChanged", new object[] { eventID, triggerID, isEnabledByAction });
        }

        public void InvokeSendManualTriggerVisibilityChanged(Guid eventID, Guid triggerID, bool isVisible)
        {
            _observationQueue.SendInvokeToQueue("SendManualTriggerVisibilityChanged", new object[] { eventID, triggerID, isVisible });
        }

        public void InvokeSendManualTriggerPressed(Guid eventID, Guid manualTriggerID, string manualTriggerName, DateTime timestamp, string username, string computer)
        {
            _observationQueue.SendInvokeToQueue("SendManualTriggerPressed", new object[] { eventID, manualTriggerID, manualTriggerName, timestamp, username, computer });
        }

        public void InvokeSendProgressBarUpdated(Guid eventID, Guid pbID, int newValue)
        {
            _observationQueue.SendInvokeToQueue("SendProgressBarUpdated", new object[] { eventID, pbID, newValue });
        }

        public void InvokeSendEventTimerUpdated(Guid eventID, Guid timerID, string newValue, bool exceedsUpperLimit)
        {
            _observationQueue.SendInvokeToQueue("SendEventTimerUpdated", new object[] { eventID, timerID, newValue, exceedsUpperLimit });
        }

        public void InvokeSendEventAlarmTriggered(EventAlarm alertDetails)
        {
            _observationQueue.SendInvokeToQueue("SendEventAlarmTriggered", new object[] { alertDetails });
        }

        public void InvokeSendEventAlarmAcknowledged(Guid eventID, Guid alarmModelID)
        {
            _observationQueue.SendInvokeToQueue("SendEventAlarmAcknowledged", new object[] { eventID, alarmModelID });
        }

        /// <summary>
        /// The template methods are queued the same way as the Invoke methods. joinAfterCreate
        /// defaults to false.
        /// </summary>
        public void StartTemplate(Guid templateID, bool joinAfterCreate = false)
        {
            _observationQueue.SendInvokeToQueue("StartTemplate", new object[] { templateID, joinAfterCreate });
        }
        
        public void EndAllEventsForTemplate(Guid templateID)
        {
            _observationQueue.SendInvokeToQueue("EndAllEventsForTemplate", new object[] { templateID });
        }

        public void InvokeSendPlayAudioTriggered(Guid eventID, string filename)
        {
            // A null, empty or whitespace file name is dropped without queuing anything.
            if (String.IsNullOrWhiteSpace(filename)) return;
            _observationQueue.SendInvokeToQueue("SendPlayAudioTriggered", new object[] { eventID, filename });
        }

        public void InvokeEventDataFilesCreated(Guid templateID, Guid eventID)
        {
            _observationQueue.SendInvokeToQueue("EventDataFilesCreated", new object[] { templateID, eventID });
        }

        #endregion
    }

    /// <summary>
    /// Only the members marked DataMember take part in DataContract serialization of this class.
    /// </summary>
    [DataContract]
    public class EventAlarm : NotificationMessage
    {
        [DataMember]
        public AlarmLevel Level { get; set; }

        [DataMember]
        public bool IsGlobalAcknowledge { get; set; }

        [DataMember]
        public Guid EventID { get; set; }

        [DataMember]
        public Guid AlarmModelID { get; set; }

        [DataMember]
        public Guid AlarmInstanceID { get; set; }

        /// <summary>
        /// Passes null title, null text and the default display style to NotificationMessage, so a
        /// serializer can create an empty instance and fill it.
        /// </summary>
        public EventAlarm() : base(null, null, default)
        {

        }

        public EventAlarm(string title, string text, NotificationDisplayStyle style) : base(title, text, style)
        {
        }

        /// <summary>
        /// The values increase in the listed order. A comparison such as Level &gt;= Warning
        /// therefore matches both Warning and Critical.
        /// </summary>
        public enum AlarmLevel
        {
            Informative = 0,
            Warning = 10,
            Critical = 20
        }
    }
}
