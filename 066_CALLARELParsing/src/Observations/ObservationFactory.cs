/*
 * Builds the typed Observation subclass that matches a value. One overload per value type wraps
 * the value in its matching observation. The IData overload reads the value's type tag and unboxes
 * into one of those overloads, and DynamicCreate lets the runtime type of the value pick the
 * overload. String values from a MessageSourceId are routed to MessageObservation instead of
 * StringObservation.
 */
using System;
using CALLAREL.LORRAZO.DAL;
using Newtonsoft.Json;

namespace CALLAREL.Parsing.Observations
{
    public static class ObservationFactory
    {
        /// <summary>
        /// Create an Observation of the type appropriate for the specified ValueType.
        /// </summary>
        public static Observation DynamicCreate(SourceId source, DateTime timestamp, dynamic data)
        {
            // Casting to dynamic moves overload resolution to run time. A boxed double, for
            // example, reaches the DoubleObservation overload, and an IData reaches the switch
            // below. A value type with no matching overload makes the runtime binder throw.
            return Create(source, timestamp, (dynamic)data);
        }

        /// <summary>
        /// Create an Observation of the type appropriate for the ValueType of the supplied IData observation.
        /// </summary>
        public static Observation Create(SourceId source, DateTime timestamp, IData data)
        {
            // Each case unboxes Value with a direct cast, which needs the boxed type to match
            // exactly: a boxed int tagged Long throws InvalidCastException. Any tag without a case
            // throws NotImplementedException.
            switch (data.ValueType)
            {
                case ValueType.String:
                    return Create(source, timestamp, (string)data.Value);

                case ValueType.Integer:
                    return Create(source, timestamp, (int)data.Value);

                case ValueType.Long:
                    return Create(source, timestamp, (long)data.Value);

                case ValueType.Double:
                    return Create(source, timestamp, (double)data.Value);

                case ValueType.DateTime:
                    return Create(source, timestamp, (DateTime)data.Value);

                case ValueType.TimeSpan:
                    return Create(source, timestamp, (TimeSpan)data.Value);

                case ValueType.Coordinate:
                    return Create(source, timestamp, (Coordinate)data.Value);

                default:
                    throw new NotImplementedException(string.Format("ValueType {0} is not implemented", data.ValueType));
            }
        }

        public static MessageObservation Create(MessageSourceId source, DateTime timestamp, string value)
        {
            // Only the text is known here, so the message id is given as -1.
            return new MessageObservation(source, timestamp, value, -1);
        }

        public static MessageObservation Create(MessageSourceId source, DateTime timestamp, message value)
        {
            return new MessageObservation(source, value);
        }

        public static MessageObservation Create(MessageSourceId source, message value)
        {
            return new MessageObservation(source, value);
        }

        public static StringObservation Create(SourceId source, DateTime timestamp, string data)
        {
            // A message source yields a MessageObservation, which the StringObservation return
            // type accepts.
            if (source is MessageSourceId)
            {
                return Create((MessageSourceId)source, timestamp, data);
            }
            return new StringObservation(source, timestamp, data);
        }

        public static DoubleObservation Create(SourceId source, DateTime timestamp, double data)
        {
            return new DoubleObservation(source, timestamp, data);
        }

        public static IntegerObservation Create(SourceId source, DateTime timestamp, int data)
        {
            return new IntegerObservation(source, timestamp, data);
        }

        public static LongObservation Create(SourceId source, DateTime timestamp, long data)
        {
            return new LongObservation(source, timestamp, data);
        }

        public static DateTimeObservation Create(SourceId source, DateTime timestamp, DateTime data)
        {
            return new DateTimeObservation(source, timestamp, data);
        }

        public static TimeSpanObservation Create(SourceId source, DateTime timestamp, TimeSpan data)
        {
            return new TimeSpanObservation(source, timestamp, data);
        }

        public static CoordinateObservation Create(SourceId source, DateTime timestamp, Coordinate data)
        {
            return new CoordinateObservation(source, timestamp, data);
        }

        public static GeographicPointObservation Create(SourceId source, DateTime timestamp, Spatial.GeographicPoint data)
        {
            return new GeographicPointObservation(source, timestamp, data);
        }
    }
}
