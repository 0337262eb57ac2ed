/*
 * Contract for a configurable field that holds its latest observation and is tied to a message
 * definition.
 */
using CALLAREL.ACQModel.Messages;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.ACQModel.DataFields
{
    public interface IDataField : IConfigurable
    {
        Observation CurrentValue { get; set; }
        IMessageDefinition MessageDefinition { get; set; }

        SourceId DfSourceID { get; }
    }
}
