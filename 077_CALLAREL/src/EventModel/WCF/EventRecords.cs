/*
 * Data contracts that WCF uses to exchange event records: event runs and their metadata,
 * participants, diagnostics log lines, output states, and timestamped meta-item, output and
 * trigger records. Only members marked DataMember are serialized, so the computed properties
 * (CanRead, CanWrite, Username, Computer, EventID) are worked out again on each side from the
 * serialized fields. A diagnostics entry built from a request wraps the sender in a Participant,
 * and that Participant wraps a JoinEventMessage copied from the request.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.EventModel.WCF
{
    /// <summary>
    /// One run of an event template. EndDate stays null while the event is running.
    /// </summary>
    [DataContract]
    public class CALLARELEvent
    {
        [DataMember]
        public Guid EventID { get; set; }

        [DataMember]
        public Guid TemplateID { get; set; }

        [DataMember]
        public DateTime StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        [DataMember]
        public int CurrentParticipantCount { get; set; }
    }

    /// <summary>
    /// A user joined to a running event. Reading needs at least Viewer, pressing triggers and
    /// updating meta items at least Leader; Participant is a read-only member of the event.
    /// </summary>
    [DataContract]
    public class Participant
    {
        /// <summary>
        /// CanRead and CanWrite compare levels by declaration order, so inserting or reordering
        /// members changes who passes. NormalVerifier through Owner all pass both checks because
        /// they are declared after Leader.
        /// </summary>
        public enum EventPriviledgeLevel
        {
            None, Viewer, Participant, Leader, NormalVerifier, PersonnelApprover, FullControl, Owner
        }

        [DataMember]
        public JoinEventMessage Details { get; set; }

        [DataMember]
        public EventPriviledgeLevel AccessLevel { get; set; }

        [DataMember]
        public DateTime LastHeartbeat { get; set; }

        /// <summary>
        /// Example: Participant is at or above Viewer, so CanRead is true. It is below Leader, so
        /// CanWrite is false.
        /// </summary>
        public bool CanRead => AccessLevel >= EventPriviledgeLevel.Viewer;

        public bool CanWrite => AccessLevel >= EventPriviledgeLevel.Leader;

        /// <summary>
        /// Yields null rather than throwing when Details is null. Computer behaves the same way.
        /// </summary>
        public string Username => Details?.UserName;

        public string Computer => Details?.ComputerName;

        public Participant(JoinEventMessage details, EventPriviledgeLevel accessLevel)
        {
            Details = details;
            AccessLevel = accessLevel;
            // The heartbeat starts at the UTC time of construction. DataContractSerializer does
            // not run constructors, so a deserialized participant keeps the transmitted value.
            LastHeartbeat = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// One line of an event's diagnostics log. EventNotificationLevel holds the name of a
    /// CALLAREL.EventModel.EventCommon.EventNotificationLevel member.
    /// </summary>
    [DataContract]
    public class DiagnosticsLogEntry
    {
        /// <summary>
        /// DataContractSerializer writes enum values by member name, so renaming or removing a
        /// member breaks exchanges with peers that still use the old name.
        /// </summary>
        public enum EventNotificationSource
        {
            EventLogger, EventRunner, RunningEvent, NotificationManager, Server, System, Template, TouchInterface
        }

        [DataMember]
        public string EventNotificationLevel { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public EventNotificationSource Source { get; set; }

        [DataMember]
        public DateTime TimeStamp { get; set; }

        [DataMember]
        public Participant UserInfo { get; set; }

        /// <summary>
        /// Not serialized. It falls back to Guid.Empty when the entry has no participant or the
        /// participant has no details.
        /// </summary>
        public Guid EventID => UserInfo?.Details?.EventID ?? Guid.Empty;

        public DiagnosticsLogEntry()
        {
        }

        /// <summary>
        /// An entry about a request: its sender becomes the entry's participant and its time the
        /// entry's time.
        /// </summary>
        public DiagnosticsLogEntry(EventMessage msg, string message, string level)
            : this(msg, message, level, Participant.EventPriviledgeLevel.None)
        {
        }

        /// <summary>
        /// msg must not be null. The join message copies the request's event, computer and user
        /// fields plus its Timestamp, so the entry and its participant carry the same time. The
        /// participant's LastHeartbeat is the time of construction, not the request's time.
        /// </summary>
        public DiagnosticsLogEntry(EventMessage msg, string message, string level, Participant.EventPriviledgeLevel accessLevel)
        {
            EventNotificationLevel = level;
            Message = message;
            TimeStamp = msg.Timestamp;
            UserInfo = new Participant(new JoinEventMessage(msg.EventID, msg.ComputerName, msg.UserID, msg.UserName) { Timestamp = msg.Timestamp }, accessLevel);
        }
    }

    /// <summary>
    /// State of one event output; the event logger's live outputs derive from it.
    /// </summary>
    [DataContract]
    public class OutputLogEntry
    {
        [DataMember]
        public Guid ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Both are virtual so that a derived type can override how they are read and written.
        /// </summary>
        [DataMember]
        public virtual bool IsEnabled { get; set; }

        [DataMember]
        public virtual int RowCount { get; set; }
    }

    [DataContract]
    public class EventRunMetadata
    {
        /// <summary>
        /// The same run fields as CALLARELEvent, plus the event's name and the CALLAREL version.
        /// </summary>
        [DataMember]
        public Guid EventID { get; set; }

        [DataMember]
        public Guid TemplateID { get; set; }

        [DataMember]
        public string EventName { get; set; }

        [DataMember]
        public string CALLARELVersion { get; set; }

        [DataMember]
        public DateTime StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        [DataMember]
        public int CurrentParticipantCount { get; set; }
    }

    [DataContract]
    public class EventRunMetaItemUpdate
    {
        [DataMember]
        public Guid MetaItemID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    [DataContract]
    public class EventRunOutputs
    {
        [DataMember]
        public Guid OutputID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public string Action { get; set; }
    }

    [DataContract]
    public class EventRunTrigger
    {
        [DataMember]
        public Guid TriggerID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public string Action { get; set; }
    }
}
