using System;
using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.ACQModel.DataFields
{
    /// <summary>
    /// A configured data field of a message with its latest parsed value; the subclasses name the
    /// kind of value the field's parser gives.
    /// </summary>
    public abstract class DataField : IDataField
    {
        public IConfigModel DetailedConfiguration { get; set; }
        public bool IsRequestedByClient { get; set; }
        public DateTime? LatestKeepAlive { get; set; }
        public Observation CurrentValue { get; set; }
        public IMessageDefinition MessageDefinition { get; set; }
        public SourceId DfSourceID => SourceIdFactory.DataField((DataFieldDefinitionModel)DetailedConfiguration);
    }

    /// <summary>Decimal and coordinate values.</summary>
    public class NumericDataField : DataField
    {
        /// <summary>
        /// The latest value as a number (null while the field holds a value of another kind, such
        /// as a coordinate).
        /// </summary>
        public new Observation<double> CurrentValue
        {
            get => base.CurrentValue as Observation<double>;
            set => base.CurrentValue = value;
        }
    }

    /// <summary>Integer values.</summary>
    public class IntegerDataField : DataField { }

    /// <summary>Time-of-day values.</summary>
    public class TimeSpanDataField : DataField { }

    /// <summary>Text and any other values.</summary>
    public class TextDataField : DataField { }

    public static class DataFieldFactory
    {
        /// <summary>
        /// Creates the data field of the kind its parser gives, for the given message.
        /// </summary>
        public static IDataField GenerateDataField(DataFieldDefinitionModel definition, BaseMessage message)
        {
            DataField dataField;
            switch (new DataFieldParserFactory((MessageDefinitionModel)message.DetailedConfiguration).CreateParser(definition).ValueType)
            {
                case Parsing.ValueType.Double:
                case Parsing.ValueType.Coordinate:
                    dataField = new NumericDataField();
                    break;
                case Parsing.ValueType.Integer:
                case Parsing.ValueType.Long:
                    dataField = new IntegerDataField();
                    break;
                case Parsing.ValueType.TimeSpan:
                    dataField = new TimeSpanDataField();
                    break;
                default:
                    dataField = new TextDataField();
                    break;
            }
            dataField.DetailedConfiguration = definition;
            dataField.MessageDefinition = message;
            return dataField;
        }
    }
}
