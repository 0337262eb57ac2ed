/*
 * Holds the raw text that a DataFieldParser cut out of a message, before any category parsing. The
 * subclasses differ only in the DataFieldType they report. A delimited value may join several
 * fields with commas, and UnknownDataField is always built with an empty string.
 */
namespace CALLAREL.Parsing
{
    public abstract class DataField
    {
        public DataField(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public abstract DataFieldType DataFieldType { get; }
    }

    public sealed class FixedDataField : DataField
    {
        public FixedDataField(string value)
            : base(value) { }

        public override DataFieldType DataFieldType => DataFieldType.Fixed;
    }

    public sealed class DelimitedDataField : DataField
    {
        public DelimitedDataField(string value) : base(value) { }
        public override DataFieldType DataFieldType => DataFieldType.Delimited;
    }

    public sealed class DerivedDataField : DataField
    {
        public DerivedDataField(string value) : base(value) { }
        public override DataFieldType DataFieldType => DataFieldType.Derived;
    }

    public sealed class UnknownDataField : DataField
    {
        public UnknownDataField(string value) : base(value) { }
        public override DataFieldType DataFieldType => DataFieldType.Unknown;
    }
}
