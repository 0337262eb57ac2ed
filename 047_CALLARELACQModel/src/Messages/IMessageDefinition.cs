/*
 * Contract for a configurable, disposable message definition that tests whether input matches it,
 * lists its data fields and sensor device, and raises MessageUpdated with a string observation.
 */
using System;
using System.Collections.Generic;
using CALLAREL.ACQModel.DataFields;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.ACQModel.Messages
{
    /// <summary>
    /// Handles the delivery of information from a connected data source
    /// </summary>
    public interface IMessageDefinition : IConfigurable, IDisposable
    {
        System.Guid ID { get; }
        event EventHandler<StringObservation> MessageUpdated;

        List<IDataField> DataFields { get; }
        StringObservation CurrentValue { get; }
        DateTime LastUpdated { get; }
        ISensorInterface Device { get; set; }
        DataMetrics      Metrics      { get; }

        bool IsDefinedByThisMsgDef(string input, out int countMatchedMessages);
        bool IsDefinedByThisMsgDef(string input);
        /// <summary>
        /// Unlike the other string overloads, this one also reports where in the input the match
        /// starts.
        /// </summary>
        bool IsDefinedByThisMsgDef(string input, out int startIndex, out int countMatchedMessages);
        /// <summary>
        /// Byte-array overload for binary input, still reporting the matched message count.
        /// </summary>
        bool IsDefinedByThisMsgDef(byte[] input, out int countMatchedMessages);
    }
}
