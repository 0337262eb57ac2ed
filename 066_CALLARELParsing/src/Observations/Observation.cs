/*
 * Base of every timestamped value read from a source. The untyped Observation stores the value as
 * object, and Observation<T> exposes it typed. Each concrete subclass supplies its type tag, an
 * error test and a Clone, while equality and hashing combine source, timestamp and value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using CALLAREL.Parsing.Json;

namespace CALLAREL.Parsing.Observations
{
    /// <summary>
    /// Json.NET serializes and deserializes any Observation through ObservationConverter.
    /// </summary>
    [JsonConverter(typeof(ObservationConverter))]
    public abstract class Observation
    {
        public Observation(SourceId source, DateTime timestamp, object value)
        {
            Source = source;
            // SpecifyKind relabels the time as UTC without shifting it, so a local reading keeps
            // its clock digits.
            Timestamp = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
            Value = value;
        }

        public SourceId Source { get; }
        public DateTime Timestamp { get; }
        public object Value { get; }
        public decimal MessageId { get; set; }
        public virtual string AsValueString => (IsError) ? "-Error-" : Value.ToString();
        public abstract bool IsError { get; }

        public abstract ObservationType ObservationType { get; }

        public override bool Equals(object obj)
        {
            if (obj is Observation other)
            {
                // The == operator on two object operands compares references, so two separately
                // boxed equal numbers are not equal here; Observation<T> overrides this with a
                // value comparison.
                return Source.Equals(other.Source) && Timestamp.Equals(other.Timestamp) && Value == other.Value;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (37 * 379) + Source.GetHashCode();
                hash = (hash * 379) + Timestamp.GetHashCode();
                return (hash * 379) + Value.GetHashCode();
            }
        }

        public override string ToString()
        {
            return $"{nameof(Observation)}: {nameof(Source)}: {Source}, " +
                   $"{nameof(Timestamp)}: {Timestamp}, {nameof(Value)}: {Value}, " +
                   $"{nameof(ObservationType)}: {ObservationType}";
        }

        public abstract Observation Clone();
    }

    public abstract class Observation<T> : Observation
    {
        public Observation(SourceId source, DateTime timestamp, T value)
             : base(source, timestamp, value)
        {
        }

        /// <summary>
        /// Casts the stored object back to T; base.Value still returns the boxed object.
        /// </summary>
        new public T Value => (T)base.Value;

        public override bool Equals(object obj)
        {
            if (obj is Observation<T> other)
            {
                return Source.Equals(other.Source) && Timestamp.Equals(other.Timestamp) && EqualityComparer<T>.Default.Equals(Value, other.Value);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A boxed value hashes like the unboxed one, so the base hash agrees with the value
        /// comparison in Equals above.
        /// </summary>
        public override int GetHashCode()  => base.GetHashCode();

        public override string ToString()
        {
            // Unlike the base ToString, this omits ObservationType and prints -Error- in place of
            // an error value.
            return (IsError) ? 
                $"{nameof(Observation)}: {nameof(Source)}: {Source}, " +
                $"{nameof(Timestamp)}: {Timestamp}, {nameof(Value)}:-Error-" :
                $"{nameof(Observation)}: {nameof(Source)}: {Source}, " +
                $"{nameof(Timestamp)}: {Timestamp}, {nameof(Value)}: {Value}";
        }
    }
}
