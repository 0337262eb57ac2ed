/*
 * Concrete observation types, one per value kind. Each pairs an ObservationType tag with a
 * sentinel value that marks a failed reading, and a Clone that asks Source for its own clone while
 * reusing the value. Numeric and time kinds use their type's minimum as the sentinel, strings use
 * the "-Error-" text that AsValueString prints, and coordinates and geographic points compare
 * against instances built from Double.MinValue. StringObservationWCF is a separate data-contract
 * shape outside the observation hierarchy.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;


namespace CALLAREL.Parsing.Observations
{
    /// <summary>
    /// DataContractSerializer writes only the members marked DataMember; the parameterless
    /// constructor lets it create empty instances.
    /// </summary>
    [DataContract]
    public class StringObservationWCF
    {
        [DataMember]
        public DateTime Timestamp { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public Guid Id { get; set; }

        public StringObservationWCF() { }
    }

    public class StringObservation : Observation<string>
    {
        [JsonConstructor]
        public StringObservation(SourceId source, DateTime timestamp, string value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.String;
        /// <summary>
        /// This is the same text the base AsValueString prints for errors, so an error written out
        /// as text and read back is still flagged.
        /// </summary>
        public override bool IsError => Value == "-Error-";

        public override Observation Clone()
        {
            return new StringObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class DoubleObservation : Observation<double>
    {
        [JsonConstructor]
        public DoubleObservation(SourceId source, DateTime timestamp, double value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.Double;

        /// <summary>
        /// This matches the failure value of ConvertToDecimalDegrees, so a failed conversion stored
        /// here reports IsError; NaN does not.
        /// </summary>
        public override bool IsError => Value == double.MinValue;
        public override Observation Clone()
        {
            return new DoubleObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class DecimalObservation : Observation<decimal>
    {
        [JsonConstructor]
        public DecimalObservation(SourceId source, DateTime timestamp, decimal value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.Decimal;

        /// <summary>
        /// With all three 32-bit parts set to -1, the sign negative and scale 0, this constructor
        /// yields decimal.MinValue, in line with the other MinValue sentinels.
        /// </summary>
        public override bool IsError => Value == new decimal(-1,-1,-1,true,0);
        public override Observation Clone()
        {
            return new DecimalObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class IntegerObservation : Observation<int>
    {
        [JsonConstructor]
        public IntegerObservation(SourceId source, DateTime timestamp, int value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.Integer;

        public override bool IsError => Value == int.MinValue;

        public override Observation Clone()
        {
            return new IntegerObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class LongObservation : Observation<long>
    {
        [JsonConstructor]
        public LongObservation(SourceId source, DateTime timestamp, long value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.Long;

        public override bool IsError => Value == long.MinValue;

        public override Observation Clone()
        {
            return new LongObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class DateTimeObservation : Observation<DateTime>
    {
        [JsonConstructor]
        public DateTimeObservation(SourceId source, DateTime timestamp, DateTime value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.DateTime;

        /// <summary>
        /// DateTime.MinValue equals default(DateTime), so an unset timestamp value also reads as an
        /// error.
        /// </summary>
        public override bool IsError => Value == DateTime.MinValue;

        public override Observation Clone()
        {
            return new DateTimeObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class TimeSpanObservation : Observation<TimeSpan>
    {
        [JsonConstructor]
        public TimeSpanObservation(SourceId source, DateTime timestamp, TimeSpan value)
            : base(source, timestamp, value) { }

        public override ObservationType ObservationType => ObservationType.TimeSpan;

        /// <summary>
        /// TimeSpan.MinValue is not default(TimeSpan), so a zero duration stays valid.
        /// </summary>
        public override bool IsError => Value == TimeSpan.MinValue;

        public override Observation Clone()
        {
            return new TimeSpanObservation(Source.Clone(), Timestamp, Value);
        }
    }

    public class CoordinateObservation : Observation<Coordinate>
    {
        [JsonConstructor]
        public CoordinateObservation(SourceId source, DateTime timestamp, Coordinate value)
            : base(source, timestamp, value) { }

        /// <summary>
        /// A null Value throws NullReferenceException here. Direction below also throws
        /// InvalidOperationException when the coordinate type is neither latitude nor longitude.
        /// </summary>
        public CoordinateType CoordinateType => Value.CoordinateType;
        public CoordinateDirection Direction => Value.Direction;
        public string OriginalValue { get; set; }

        public override ObservationType ObservationType => ObservationType.Coordinate;

        public override Observation Clone()
        {
            // Coordinate has only get-only properties, so the copy and the original share one
            // instance that neither can change.
            return new CoordinateObservation(Source.Clone(), Timestamp, Value);
        }

        override public string ToString()
        {
            return (IsError) ? 
                $"{nameof(CoordinateObservation)}: {nameof(Source)}: {Source}, " +
                $"{nameof(Timestamp)}: {Timestamp}, {nameof(Value)}:-Error-" :
                $"{nameof(CoordinateObservation)}: {nameof(Source)}: {Source}, " +
                $"{nameof(Timestamp)}: {Timestamp}, {nameof(Value)}: {Value}";
        }

        /// <summary>
        /// object.Equals gives false for a null Value. Otherwise Coordinate.Equals requires the
        /// Latitude type and a value within 0.000001 of Double.MinValue, so a longitude holding
        /// Double.MinValue does not count as an error.
        /// </summary>
        public override bool IsError => Equals(Value, new Coordinate(CoordinateType.Latitude, double.MinValue));
    }

    public class GeographicPointObservation : Observation<Spatial.GeographicPoint>
    {
        [JsonConstructor]
        public GeographicPointObservation(SourceId source, DateTime timestamp, Spatial.GeographicPoint value)
            : base(source, timestamp, value) { }

        public SourceId LatitudeSource { get; set; }
        public SourceId LongitudeSource { get; set; }

        public override ObservationType ObservationType => ObservationType.GeographicPoint;

        public override bool IsError => Value == new Spatial.GeographicPoint(Double.MinValue, Double.MinValue);

        public override Observation Clone()
        {
            // The null-conditional calls leave a missing latitude or longitude source null on the
            // copy.
            return new GeographicPointObservation(Source.Clone(), Timestamp, Value)
            {
                LatitudeSource = this.LatitudeSource?.Clone(),
                LongitudeSource = this.LongitudeSource?.Clone()
            };
        }
    }
}
