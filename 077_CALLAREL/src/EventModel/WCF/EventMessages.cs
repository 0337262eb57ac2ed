/*
 * Defines the request messages for the event logger. EventMessage holds the event id and sender
 * details, and each subclass adds the fields its operation needs. Only members marked DataMember
 * are serialized, and the base members travel with every subclass.
 */
using System;
using System.Runtime.Serialization;

namespace CALLAREL.EventModel.WCF
{
    /// <summary>
    /// Who sent a request to the event logger and for which event. One set of these data contracts
    /// serves the service (005/059) and its clients (031 EventHub, 078), so both sides agree on the
    /// wire.
    /// </summary>
    [DataContract]
    public class EventMessage
    {
        [DataMember]
        public Guid EventID { get; set; }

        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string UserID { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Set to the current UTC time when the object is built by the sender.
        /// DataContractSerializer runs no initializers when it reads a message, so the receiver
        /// sees the sender's value.
        /// </summary>
        [DataMember]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        public EventMessage()
        {
        }

        /// <summary>
        /// Timestamp is not a parameter here; it keeps the value it got when the object was built.
        /// </summary>
        public EventMessage(Guid eventID, string computer, string userID, string userName)
        {
            EventID = eventID;
            ComputerName = computer;
            UserID = userID;
            UserName = userName;
        }
    }

    [DataContract]
    public class JoinEventMessage : EventMessage
    {
        public JoinEventMessage() { }

        public JoinEventMessage(Guid eventID, string computer, string userID, string userName) : base(eventID, computer, userID, userName) { }
    }

    [DataContract]
    public class LeaveEventMessage : EventMessage
    {
        public LeaveEventMessage() { }

        public LeaveEventMessage(Guid eventID, string computer, string userID, string userName) : base(eventID, computer, userID, userName) { }
    }

    [DataContract]
    public class FireTriggerMessage : EventMessage
    {
        /// <summary>
        /// The four-argument constructor does not set this, so callers must assign it after
        /// construction.
        /// </summary>
        [DataMember]
        public Guid TriggerID { get; set; }

        public FireTriggerMessage() { }

        public FireTriggerMessage(Guid eventID, string computer, string userID, string userName) : base(eventID, computer, userID, userName) { }
    }

    [DataContract]
    public class UpdateMetaItemMessage : EventMessage
    {
        [DataMember]
        public Guid MetaItemID { get; set; }

        /// <summary>
        /// Either update field may be null. Both are sent as they are set, and nothing here checks
        /// that one of them is filled.
        /// </summary>
        [DataMember]
        public float? UpdatedNumeric { get; set; }

        [DataMember]
        public string UpdatedString { get; set; }

        public UpdateMetaItemMessage() { }

        public UpdateMetaItemMessage(Guid eventID, string computer, string userID, string userName) : base(eventID, computer, userID, userName) { }
    }

    /// <summary>
    /// Filters for a list of events; every filter left null applies no restriction.
    /// </summary>
    [DataContract]
    public class ListEventsMessage : EventMessage
    {
        [DataMember]
        public Guid? TemplateID { get; set; }

        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Unlike the other filters this is not nullable, so it is always sent and is false unless
        /// a caller sets it.
        /// </summary>
        [DataMember]
        public bool OnlyShowActive { get; set; }

        public ListEventsMessage() { }

        public ListEventsMessage(Guid eventID, string computer, string userID, string userName) : base(eventID, computer, userID, userName) { }
    }
}
