/*
 * Exposes the event logger's operations as a WCF service: each interface method passes its
 * arguments unchanged to one EventLogger resolved from the Unity container and returns that
 * object's result as is. No method adds validation, error handling or state of its own, so what
 * happens on unknown IDs, null messages or failures is decided by EventLogger. The hosting service
 * resolves one instance of this class per start and opens it in a ServiceHost.
 */
using NLog;
using CALLAREL.DataManager.Client.Provider;
using CALLAREL.EventLogger;
using CALLAREL.EventModel.WCF;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Unity;

namespace CALLAREL.EventLogger.Service
{
    /// <summary>
    /// One instance serves every call and calls are not serialized, so several requests can reach
    /// _instance on different threads at the same time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EventLoggerCommand_WCF : IEventLoggerCommand, IDisposable
    {
        /// <summary>
        /// EventLogger is registered with a container-controlled lifetime, so this is the same
        /// object that the service's OnStart resolves.
        /// </summary>
        private EventLogger _instance;
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public EventLoggerCommand_WCF(IUnityContainer container)
        {
            _logger.Info("Creating new Event Logger command handler");
            // Resolved once here rather than per call, so this handler keeps the container's
            // singleton for its whole life.
            _instance = container.Resolve<EventLogger>();
        }

        public bool FireTrigger(FireTriggerMessage msg)
        {
            return _instance.FireTrigger(msg);
        }

        public IEnumerable<CALLARELEvent> ListEvents(ListEventsMessage msg)
        {
            return _instance.ListEvents(msg);
        }

        public bool UpdateMetaItem(UpdateMetaItemMessage msg)
        {
            return _instance.UpdateMetaItem(msg);
        }

        public CALLARELEvent StartTemplate(Guid templateID)
        {
            return _instance.StartTemplate(templateID);
        }

        public bool EndEvent(Guid eventID)
        {
            return _instance.EndEvent(eventID);
        }

        public bool DeleteEventData(Guid eventID, bool tempOnly)
        {
            return _instance.DeleteEventData(eventID, tempOnly);
        }

        public IEnumerable<Participant> ListParticipants(Guid eventID)
        {
            return _instance.ListParticipants(eventID);
        }

        public IEnumerable<EventAlarm> GetActiveAlarms(Guid eventID)
        {
            return _instance.GetActiveAlarms(eventID);
        }

        public bool JoinEvent(JoinEventMessage msg)
        {
            return _instance.JoinEvent(msg);
        }

        public bool LeaveEvent(LeaveEventMessage msg)
        {
            return _instance.LeaveEvent(msg);
        }

        public List<KeyValuePair<Guid, string>> GetValuesForInit(Guid eventID)
        {
            return _instance.GetValuesForInit(eventID);
        }

        public IEnumerable<OutputLogEntry> GetOutputStates(Guid eventID)
        {
            return _instance.GetOutputStates(eventID);
        }

        /// <summary>
        /// A null startDate is passed through as null, and any filtering on it happens in
        /// EventLogger.
        /// </summary>
        public IEnumerable<DiagnosticsLogEntry> GetDiagnosticsLogs(Guid eventID, DateTime? startDate)
        {
            return _instance.GetDiagnosticsLogs(eventID, startDate);
        }

        public IEnumerable<FireTriggerMessage> GetManualTriggerLog(Guid eventID, Guid manualTriggerID)
        {
            return _instance.GetManualTriggerLog(eventID, manualTriggerID);
        }

        public bool UpdateHeartbeat(Guid eventID, string userID)
        {
            return _instance.UpdateHeartbeat(eventID, userID);
        }

        public bool AcknowledgeAlarm(Guid eventID, Guid alarmID)
        {
            return _instance.AcknowledgeAlarm(eventID, alarmID);
        }

        public bool ManuallySaveEventState(Guid eventID)
        {
            return _instance.ManuallySaveEventState(eventID);
        }

        public EventRunMetadata GetEventRunMetadata(Guid eventID)
        {
            return _instance.GetEventRunMetadata(eventID);
        }

        public IEnumerable<EventRunMetaItemUpdate> GetEventRunMetaItemUpdates(Guid eventID)
        {
            return _instance.GetEventRunMetaItemUpdates(eventID);
        }

        public IEnumerable<EventRunOutputs> GetEventRunOutputs(Guid eventID)
        {
            return _instance.GetEventRunOutputs(eventID);
        }

        public IEnumerable<EventRunTrigger> GetEventRunTriggers(Guid eventID)
        {
            return _instance.GetEventRunTriggers(eventID);
        }

        /// <summary>
        /// Only logs. The EventLogger is left alone because the container that created it owns it,
        /// and that container is disposed separately in the service's cleanup.
        /// </summary>
        public void Dispose()
        {
            _logger.Info("Disposing of Event Logger command handler");
        }
    }
}
