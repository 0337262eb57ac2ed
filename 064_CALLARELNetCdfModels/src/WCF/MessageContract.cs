/*
 * Carries one observation through WCF, and ConvertToMessage copies its four values field for field
 * into a message entity.
 */
using CALLAREL.LORRAZO.DAL;
using NLog;
using System;
using System.Runtime.Serialization;

namespace CALLAREL.NetCdf.Models.WCF
{
    [DataContract]
    public class MessageContract     
    {
        [DataMember(IsRequired = true)]
        public int MessageId { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime Timestamp { get; set; }

        [DataMember(IsRequired = true)]
        public Guid MessageDefinitionId { get; set; }

        [DataMember(IsRequired = true)]
        public string MessageValue { get; set; }

        /// <summary>
        /// The timestamp is copied unchanged, Kind included; RawFileWriter converts message
        /// timestamps to UTC only when it writes them.
        /// </summary>
        public message ConvertToMessage()
        {
            return new message
            {
                message_id = MessageId,
                message_definition_id = MessageDefinitionId,
                message_value = MessageValue,
                timestamp = Timestamp
            };
        }
    }
}
