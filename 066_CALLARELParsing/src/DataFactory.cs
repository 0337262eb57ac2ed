/*
 * Builds IData wrappers from raw values, either from a declared ValueType or from the runtime type
 * of the value. It also supplies the sentinel error values that DataFieldParser uses when a field
 * cannot be parsed.
 */
using System;
using CALLAREL.Parsing.Observations;

namespace CALLAREL.Parsing
{
    public static class DataFactory
    {
        /// <summary>
        /// Each cast is an unboxing or reference cast, so the boxed value must be exactly the named
        /// type. A boxed int passed with ValueType.Long throws InvalidCastException instead of
        /// widening. Unlisted ValueTypes throw NotImplementedException.
        /// </summary>
        public static IData Create(ValueType valueType, object value)
        {
            switch (valueType)
            {
                case ValueType.Integer: return Create((int)value);
                case ValueType.Long: return Create((long)value);
                case ValueType.Double: return Create((double)value);
                case ValueType.String: return Create((string)value);
                case ValueType.DateTime: return Create((DateTime)value);
                case ValueType.TimeSpan: return Create((TimeSpan)value);
                case ValueType.Coordinate: return Create((Coordinate)value);
                default: throw new NotImplementedException("valueType");
            }
        }

        /// <summary>
        /// The sentinels mirror the parameterless Data constructors, except String, which gets the
        /// text "-Error-" instead of an empty string.
        /// </summary>
        public static IData Error(ValueType valueType)
        {
            switch (valueType)
            {
                case ValueType.Integer: return Create(Int32.MinValue);
                case ValueType.Long: return Create(Int64.MinValue);
                case ValueType.Double: return Create(Double.MinValue);
                case ValueType.String: return Create("-Error-");
                case ValueType.DateTime: return Create(DateTime.MinValue);
                case ValueType.TimeSpan: return Create(TimeSpan.MinValue);
                case ValueType.Coordinate: return Create(new Coordinate(CoordinateType.Latitude, Double.MinValue));
                default: throw new NotImplementedException("valueType");
            }
        }

        /// <summary>
        /// The checks run in order and take the first matching runtime type. The typed local in
        /// each branch makes the call bind to the private overload; passing the object itself would
        /// recurse into this method. A null value matches no branch and reaches value.GetType(),
        /// which throws NullReferenceException. Any other type throws NotImplementedException with
        /// its full name.
        /// </summary>
        public static IData Create(object value)
        {
            if (value is int)
            {
                var dataValue = (int)value;
                return Create(dataValue);
            }

            if (value is long)
            {
                var dataValue = (long)value;
                return Create(dataValue);
            }

            if (value is double)
            {
                var dataValue = (double)value;
                return Create(dataValue);
            }

            if (value is string dataValue4)
            {
                return Create(dataValue4);
            }

            if (value is DateTime)
            {
                var dataValue = (DateTime)value;
                return Create(dataValue);
            }

            if (value is TimeSpan)
            {
                var dataValue = (TimeSpan)value;
                return Create(dataValue);
            }

            if (value is Coordinate dataValue5)
            {
                return Create(dataValue5);
            }

            throw new NotImplementedException("Can't create data for type: " + value.GetType().FullName);
        }

        /// <summary>
        /// These private typed overloads do the actual wrapping, and every public path ends in one
        /// of them.
        /// </summary>
        private static IData Create(int value) => new IntegerData(value);
        private static IData Create(long value) => new LongData(value);
        private static IData Create(double value) => new DoubleData(value);
        private static IData Create(string value) => new StringData(value);
        private static IData Create(DateTime value) => new DateTimeData(value);
        private static IData Create(TimeSpan value) => new TimeSpanData(value);
        private static IData Create(Coordinate value) => new CoordinateData(value);
    }
}
