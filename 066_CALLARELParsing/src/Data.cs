/*
 * Typed value holders for parsed fields. Each concrete class fixes its ValueType, and its
 * parameterless constructor stores a sentinel value. CategoryDataParser.TryParse creates that
 * sentinel through new T() as the error result of a failed parse.
 */
using System;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing
{
    public abstract class Data<T> : IData<T>
    {
        public Data(ValueType valueType, T value)
        {
            ValueType = valueType;
            Value = value;
        }

        public ValueType ValueType { get; }
        public T Value { get; }

        /// <summary>
        /// Explicit IData member; for value types the returned object is boxed.
        /// </summary>
        object IData.Value => Value;

        public override string ToString() => $"{ValueType}:{Value}";
    }

    public class IntegerData : Data<int>
    {
        public IntegerData(int value) : base(ValueType.Integer, value) { }
        /// <summary>
        /// Int32.MinValue is the error sentinel, the same value DataFactory.Error returns for
        /// Integer.
        /// </summary>
        public IntegerData() : this(Int32.MinValue) { }
    }

    public class LongData : Data<long>
    {
        public LongData(long value) : base(ValueType.Long, value) { }
        public LongData() : this(Int64.MinValue) { }
    }

    public class DoubleData : Data<double>
    {
        public DoubleData(double value) : base(ValueType.Double, value) { }
        public DoubleData() : this(Double.MinValue) { }
    }

    public class StringData : Data<string>
    {
        public StringData(string value) : base(ValueType.String, value) { }
        public StringData() : this(String.Empty) { }
    }

    public class DateTimeData : Data<DateTime>
    {
        public DateTimeData(DateTime value) : base(ValueType.DateTime, value) { }
        public DateTimeData() : this(DateTime.MinValue) { }
    }

    public class TimeSpanData : Data<TimeSpan>
    {
        public TimeSpanData(TimeSpan value) : base(ValueType.TimeSpan, value) { }
        public TimeSpanData() : this(TimeSpan.MinValue) { }
    }

    public class CoordinateData : Data<Coordinate>
    {
        public CoordinateData(Coordinate value) : base(ValueType.Coordinate, value) { }
        /// <summary>
        /// The error coordinate is a latitude of Double.MinValue, matching what DataFactory.Error
        /// returns for Coordinate.
        /// </summary>
        public CoordinateData() : this(new Coordinate(CoordinateType.Latitude, Double.MinValue)) { }
    }
}
