using System;

namespace CALLAREL.NetCdf.Models.Data
{
    /// <summary>
    /// Represents the messages of one message definition within a date range
    /// </summary>
    public class MessageRange
    {
        /// <summary>
        /// Gets or sets the message definition's Id
        /// </summary>
        public Guid MessageDefinitionId { get; set; }

        /// <summary>
        /// Gets or sets the start data for the range.  The start date is inclusive.
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Gets or sets the end date for the range.  The end date is exclusive.
        /// </summary>
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// Skip and Take page through the messages of one definition within [StartDate, EndDate), so
    /// successive chunks need the same ordering to avoid gaps or repeats.
    /// </summary>
    public class MessageRangeChunk : MessageRange
    {
        /// <summary>
        /// Gets or sets the number of messages to bypasss
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// Gets or sets the number of message to get back on the query
        /// </summary>
        public int Take { get; set; }
    }
}
