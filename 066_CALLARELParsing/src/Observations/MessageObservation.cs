/*
 * A string observation that also carries a message id, built from raw values, from a data-access
 * message record, or from an existing StringObservation.
 */
using System;
using Newtonsoft.Json;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.Parsing.Observations
{
    public class MessageObservation : StringObservation
    {
        [JsonConstructor]
        public MessageObservation(SourceId source, DateTime timestamp, string value, decimal messageId = -1)
            : base(source, timestamp, value)
        {
            MessageId = messageId;
        }

        public MessageObservation(SourceId source, message message)
            : this(source, message.timestamp, message.message_value, message.message_id) { }

        public MessageObservation(StringObservation observation)
            : this(observation.Source, observation.Timestamp, observation.Value) { }

        /// <summary>
        /// Declared without new, this hides Observation's settable MessageId; code holding an
        /// Observation reference reads the base property, which these constructors do not set.
        /// </summary>
        public decimal MessageId { get; }
        
        public override ObservationType ObservationType => ObservationType.Message;

        public override Observation Clone()
        {
            return new MessageObservation(Source.Clone(), Timestamp, Value, MessageId);
        }

        public override string ToString()
        {
            return  $"{nameof(MessageObservation)}: {nameof(MessageId)}: {MessageId}, " +
                    $"{nameof(Source)}: {Source}, {nameof(Value)}: {Value}";
        }
    }
}
