/*
 * Two observation types carry quality-check results: one extends a message observation and the
 * other a string observation. Each adds severity, function and definition ids and reports its own
 * ObservationType. Each Clone builds a new instance with a cloned Source and copies the extra
 * properties by assignment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALLAREL.Parsing.Observations
{
    public class QualityMessageObservation : MessageObservation
    {
        /// <summary>
        /// Json.NET binds JSON properties to these parameters by name when deserializing; the
        /// settable properties are filled afterwards.
        /// </summary>
        [JsonConstructor]
        public QualityMessageObservation(SourceId source, DateTime timestamp, string value, decimal messageId) :
            base(source, timestamp, value, messageId)
        { }

        /// <summary>
        /// Maps a DAL message record onto the JSON constructor: its timestamp, text and id.
        /// </summary>
        public QualityMessageObservation(SourceId source, CALLAREL.LORRAZO.DAL.message message) :
            this(source, message.timestamp, message.message_value, message.message_id)
        {
        }

        public Int32 Severity { get; set; }

        public Int32 FunctionId { get; set; }

        public string DisplayName { get; set; }

        public List<DoubleObservation> DataFieldDefIds { get; set; }

        public ConcurrentDictionary<Guid, string> TriggerDataFieldDefIds { get; set; }

        public string TriggerMessage { get; set; }

        public Guid MessageDefinitionId { get; set; }

        public Guid QualityDefinitionId { get; set; }

        public override ObservationType ObservationType { get { return ObservationType.QualityMessage; } }

        public override Observation Clone()
        {
            // TriggerDataFieldDefIds is assigned by reference, so the clone and the original share
            // one dictionary, and a change made through either shows in both.
            return new QualityMessageObservation(Source.Clone(), Timestamp, Value, MessageId)
            {
                Severity = Severity,
                DisplayName = DisplayName,
                FunctionId = FunctionId,
                QualityDefinitionId = QualityDefinitionId,
                MessageDefinitionId = MessageDefinitionId,
                TriggerDataFieldDefIds = TriggerDataFieldDefIds,
                TriggerMessage = TriggerMessage
            };
        }
    }

    public class QualityDataFieldObservation : StringObservation
    {
        [JsonConstructor]
        public QualityDataFieldObservation(SourceId source, DateTime timestamp, string value) :
            base(source, timestamp, value)
        { }

        public Int32 Severity { get; set; }

        public Int32 FunctionId { get; set; }

        public Guid QualityDatafieldId { get; set; }

        public Guid QualityDefinitionId { get; set; }

        public override ObservationType ObservationType { get { return ObservationType.QualityDataField; } }

        public override Observation Clone()
        {
            return new QualityDataFieldObservation(Source.Clone(), Timestamp, Value)
            {
                Severity = Severity,
                FunctionId = FunctionId,
                QualityDatafieldId = QualityDatafieldId,
                QualityDefinitionId = QualityDefinitionId,
            };
        }
    }
}
