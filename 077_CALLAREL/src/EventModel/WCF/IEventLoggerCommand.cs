/*
 * Declares the event logger operations as the service implements them. None is marked one-way, so
 * every caller waits for a result or a fault. Sequence results are declared as IEnumerable or List
 * here, while the client proxy types them as arrays. DataContractSerializer writes all of these as
 * the same collection shape.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using CALLAREL.DataManager.Client.Provider;

namespace CALLAREL.EventModel.WCF
{
    /// <summary>
    /// The event logger service as it is hosted (005 EventLoggerCommand_WCF over 059 EventLogger).
    /// Its name and namespace are those of the client contract CALLAREL.EventLogger.WCF.IEventLoggerCommand,
    /// so the actions of both sides match; sequences travel as arrays.
    /// </summary>
    [ServiceContract(Name = "IEventLoggerCommand", Namespace = "http://services.example/EventLoggerService/2017/06")]
    public interface IEventLoggerCommand
    {
        /// <summary>
        /// When an implementation returns a lazily built sequence, it is enumerated only when the
        /// reply is serialized, so an error inside it shows up at that point rather than inside the
        /// method.
        /// </summary>
        [OperationContract]
        IEnumerable<CALLARELEvent> ListEvents(ListEventsMessage msg);

        [OperationContract]
        CALLARELEvent StartTemplate(Guid templateID);

        [OperationContract]
        bool EndEvent(Guid eventID);

        /// <summary>
        /// A list of pairs rather than a dictionary, so the order is kept and a key may appear more
        /// than once.
        /// </summary>
        [OperationContract]
        List<KeyValuePair<Guid, string>> GetValuesForInit(Guid eventID);

        [OperationContract]
        bool DeleteEventData(Guid eventID, bool tempOnly);

        [OperationContract]
        IEnumerable<Participant> ListParticipants(Guid eventID);

        [OperationContract]
        IEnumerable<EventAlarm> GetActiveAlarms(Guid eventID);

        [OperationContract]
        bool JoinEvent(JoinEventMessage msg);

        [OperationContract]
        bool LeaveEvent(LeaveEventMessage msg);

        [OperationContract]
        bool UpdateHeartbeat(Guid eventID, string userID);

        [OperationContract]
        IEnumerable<OutputLogEntry> GetOutputStates(Guid eventID);

        [OperationContract]
        bool FireTrigger(FireTriggerMessage msg);

        [OperationContract]
        bool UpdateMetaItem(UpdateMetaItemMessage msg);

        [OperationContract]
        IEnumerable<DiagnosticsLogEntry> GetDiagnosticsLogs(Guid eventID, DateTime? startDate);

        /// <summary>
        /// The logged requests come back as FireTriggerMessage, the same type that FireTrigger
        /// receives.
        /// </summary>
        [OperationContract]
        IEnumerable<FireTriggerMessage> GetManualTriggerLog(Guid eventID, Guid manualTriggerID);

        [OperationContract]
        bool AcknowledgeAlarm(Guid eventID, Guid alarmID);

        [OperationContract]
        bool ManuallySaveEventState(Guid eventID);

        [OperationContract]
        EventRunMetadata GetEventRunMetadata(Guid eventID);

        [OperationContract]
        IEnumerable<EventRunMetaItemUpdate> GetEventRunMetaItemUpdates(Guid eventID);

        [OperationContract]
        IEnumerable<EventRunOutputs> GetEventRunOutputs(Guid eventID);

        [OperationContract]
        IEnumerable<EventRunTrigger> GetEventRunTriggers(Guid eventID);
    }
}
