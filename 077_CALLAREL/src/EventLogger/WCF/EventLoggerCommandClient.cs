/*
 * Turns the event logger's operations into ordinary methods. Each synchronous method passes its
 * arguments unchanged to the WCF channel and returns the service's reply. Each Async twin wraps
 * that same channel call in Task.Run. Nothing is cached or checked here, so arguments, nulls and
 * errors all go straight to the service and back. The channel belongs to the client instance, so
 * every call made on one instance, overlapping Async calls included, goes through that one
 * channel.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventModel.WCF;

namespace CALLAREL.EventLogger.WCF
{
    /// <summary>
    /// Proxy to the event logger service. The parameterless form reads the client endpoint whose
    /// contract is CALLAREL.EventLogger.WCF.IEventLoggerCommand from the program's config. The
    /// ...Async forms run the plain call on a worker thread (Mono's WCF client cannot send a Task
    /// operation that shares its action with the plain one).
    /// </summary>
    public partial class EventLoggerCommandClient : ClientBase<IEventLoggerCommand>, IEventLoggerCommand
    {
        /// <summary>
        /// UnityConfig registers this client with an empty InjectionConstructor, which selects this
        /// constructor, so each client the container builds takes its endpoint from configuration.
        /// </summary>
        public EventLoggerCommandClient() { }

        /// <summary>
        /// The name picks one client endpoint element from configuration.
        /// </summary>
        public EventLoggerCommandClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        /// <summary>
        /// The binding and address come from code, so no configuration entry is needed.
        /// </summary>
        public EventLoggerCommandClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// The service declares this result as a sequence. It crosses the wire as a collection, and
        /// here it is typed as an array.
        /// </summary>
        public CALLARELEvent[] ListEvents(ListEventsMessage msg) => Channel.ListEvents(msg);
        /// <summary>
        /// Task.Run moves the blocking call to a pool thread. A fault or timeout from the service
        /// is not thrown at this call; it is stored in the returned task and rethrown where the
        /// task is awaited.
        /// </summary>
        public System.Threading.Tasks.Task<CALLARELEvent[]> ListEventsAsync(ListEventsMessage msg) => System.Threading.Tasks.Task.Run(() => Channel.ListEvents(msg));
        public CALLARELEvent StartTemplate(System.Guid templateID) => Channel.StartTemplate(templateID);
        public System.Threading.Tasks.Task<CALLARELEvent> StartTemplateAsync(System.Guid templateID) => System.Threading.Tasks.Task.Run(() => Channel.StartTemplate(templateID));
        public bool EndEvent(System.Guid eventID) => Channel.EndEvent(eventID);
        public System.Threading.Tasks.Task<bool> EndEventAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.EndEvent(eventID));
        /// <summary>
        /// The service declares a List of key-value pairs. The same pairs arrive here as an array,
        /// in the order the service wrote them.
        /// </summary>
        public System.Collections.Generic.KeyValuePair<System.Guid, string>[] GetValuesForInit(System.Guid eventID) => Channel.GetValuesForInit(eventID);
        public System.Threading.Tasks.Task<System.Collections.Generic.KeyValuePair<System.Guid, string>[]> GetValuesForInitAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetValuesForInit(eventID));
        /// <summary>
        /// tempOnly is sent exactly as given, and the service decides what it limits. The bool is
        /// the service's reply.
        /// </summary>
        public bool DeleteEventData(System.Guid eventID, bool tempOnly) => Channel.DeleteEventData(eventID, tempOnly);
        public System.Threading.Tasks.Task<bool> DeleteEventDataAsync(System.Guid eventID, bool tempOnly) => System.Threading.Tasks.Task.Run(() => Channel.DeleteEventData(eventID, tempOnly));
        public Participant[] ListParticipants(System.Guid eventID) => Channel.ListParticipants(eventID);
        public System.Threading.Tasks.Task<Participant[]> ListParticipantsAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.ListParticipants(eventID));
        public EventAlarm[] GetActiveAlarms(System.Guid eventID) => Channel.GetActiveAlarms(eventID);
        public System.Threading.Tasks.Task<EventAlarm[]> GetActiveAlarmsAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetActiveAlarms(eventID));
        public bool JoinEvent(JoinEventMessage msg) => Channel.JoinEvent(msg);
        public System.Threading.Tasks.Task<bool> JoinEventAsync(JoinEventMessage msg) => System.Threading.Tasks.Task.Run(() => Channel.JoinEvent(msg));
        public bool LeaveEvent(LeaveEventMessage msg) => Channel.LeaveEvent(msg);
        public System.Threading.Tasks.Task<bool> LeaveEventAsync(LeaveEventMessage msg) => System.Threading.Tasks.Task.Run(() => Channel.LeaveEvent(msg));
        /// <summary>
        /// Takes a plain userID instead of an EventMessage, so no ComputerName or Timestamp travels
        /// with a heartbeat.
        /// </summary>
        public bool UpdateHeartbeat(System.Guid eventID, string userID) => Channel.UpdateHeartbeat(eventID, userID);
        public System.Threading.Tasks.Task<bool> UpdateHeartbeatAsync(System.Guid eventID, string userID) => System.Threading.Tasks.Task.Run(() => Channel.UpdateHeartbeat(eventID, userID));
        public OutputLogEntry[] GetOutputStates(System.Guid eventID) => Channel.GetOutputStates(eventID);
        public System.Threading.Tasks.Task<OutputLogEntry[]> GetOutputStatesAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetOutputStates(eventID));
        /// <summary>
        /// msg carries TriggerID along with the sender fields. Its Timestamp is the UTC time at
        /// which the message object was built on this side, not the time the service receives it.
        /// </summary>
        public bool FireTrigger(FireTriggerMessage msg) => Channel.FireTrigger(msg);
        public System.Threading.Tasks.Task<bool> FireTriggerAsync(FireTriggerMessage msg) => System.Threading.Tasks.Task.Run(() => Channel.FireTrigger(msg));
        public bool UpdateMetaItem(UpdateMetaItemMessage msg) => Channel.UpdateMetaItem(msg);
        public System.Threading.Tasks.Task<bool> UpdateMetaItemAsync(UpdateMetaItemMessage msg) => System.Threading.Tasks.Task.Run(() => Channel.UpdateMetaItem(msg));
        /// <summary>
        /// A null startDate is sent as null, because the nullable is passed through unchanged.
        /// </summary>
        public DiagnosticsLogEntry[] GetDiagnosticsLogs(System.Guid eventID, System.Nullable<System.DateTime> startDate) => Channel.GetDiagnosticsLogs(eventID, startDate);
        public System.Threading.Tasks.Task<DiagnosticsLogEntry[]> GetDiagnosticsLogsAsync(System.Guid eventID, System.Nullable<System.DateTime> startDate) => System.Threading.Tasks.Task.Run(() => Channel.GetDiagnosticsLogs(eventID, startDate));
        /// <summary>
        /// The entries come back as FireTriggerMessage objects. Each one therefore carries the same
        /// sender fields and TriggerID that a FireTrigger call sends.
        /// </summary>
        public FireTriggerMessage[] GetManualTriggerLog(System.Guid eventID, System.Guid manualTriggerID) => Channel.GetManualTriggerLog(eventID, manualTriggerID);
        public System.Threading.Tasks.Task<FireTriggerMessage[]> GetManualTriggerLogAsync(System.Guid eventID, System.Guid manualTriggerID) => System.Threading.Tasks.Task.Run(() => Channel.GetManualTriggerLog(eventID, manualTriggerID));
        public bool AcknowledgeAlarm(System.Guid eventID, System.Guid alarmID) => Channel.AcknowledgeAlarm(eventID, alarmID);
        public System.Threading.Tasks.Task<bool> AcknowledgeAlarmAsync(System.Guid eventID, System.Guid alarmID) => System.Threading.Tasks.Task.Run(() => Channel.AcknowledgeAlarm(eventID, alarmID));
        public bool ManuallySaveEventState(System.Guid eventID) => Channel.ManuallySaveEventState(eventID);
        public System.Threading.Tasks.Task<bool> ManuallySaveEventStateAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.ManuallySaveEventState(eventID));
        public EventRunMetadata GetEventRunMetadata(System.Guid eventID) => Channel.GetEventRunMetadata(eventID);
        public System.Threading.Tasks.Task<EventRunMetadata> GetEventRunMetadataAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetEventRunMetadata(eventID));
        public EventRunMetaItemUpdate[] GetEventRunMetaItemUpdates(System.Guid eventID) => Channel.GetEventRunMetaItemUpdates(eventID);
        public System.Threading.Tasks.Task<EventRunMetaItemUpdate[]> GetEventRunMetaItemUpdatesAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetEventRunMetaItemUpdates(eventID));
        public EventRunOutputs[] GetEventRunOutputs(System.Guid eventID) => Channel.GetEventRunOutputs(eventID);
        public System.Threading.Tasks.Task<EventRunOutputs[]> GetEventRunOutputsAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetEventRunOutputs(eventID));
        public EventRunTrigger[] GetEventRunTriggers(System.Guid eventID) => Channel.GetEventRunTriggers(eventID);
        public System.Threading.Tasks.Task<EventRunTrigger[]> GetEventRunTriggersAsync(System.Guid eventID) => System.Threading.Tasks.Task.Run(() => Channel.GetEventRunTriggers(eventID));
    }
}
