/*
 * Represents one latitude or longitude as a signed decimal-degree value, where the sign picks the
 * hemisphere, and converts it to and from three display forms. ToDD, ToDDM and ToDDMS split the
 * absolute value into whole degrees, minutes and seconds and carry the hemisphere as a
 * CoordinateDirection. Each nested format's AsDecimalDegrees rebuilds the signed value, so an
 * implicit conversion turns any format back into a Coordinate. The degrees-and-decimal-minutes
 * form also drives both text outputs. Equals on Coordinate and on each concrete format compares
 * doubles within one shared tolerance.
 */
using System;
using Newtonsoft.Json;


namespace CALLAREL.Parsing.Observations
{
    public class Coordinate
    {
        /// <summary>
        /// Json.NET builds instances through this constructor, matching JSON properties to the
        /// parameters by name.
        /// </summary>
        [JsonConstructor]
        public Coordinate(CoordinateType coordinateType, double value)
        {
            CoordinateType = coordinateType;
            Value = value;
        }

        public Coordinate(Coordinate other)
             : this(other.CoordinateType, other.Value) { }

        public CoordinateType CoordinateType { get; }
        public double Value { get; }
        /// <summary>
        /// Only NaN marks a coordinate invalid, so the conversion methods below return zeroed
        /// formats for it; Double.MinValue still counts as valid here.
        /// </summary>
        public bool IsValid => !Double.IsNaN(Value);
        /// <summary>
        /// Only values strictly above zero are East or North, so zero reads as West or South. NaN
        /// also fails the comparison and lands on West or South. Any CoordinateType other than
        /// these two throws.
        /// </summary>
        public CoordinateDirection Direction
        {
            get
            {
                if (CoordinateType == CoordinateType.Longitude)
                {
                    return (Value > 0) ? CoordinateDirection.East : CoordinateDirection.West;
                }
                else if (CoordinateType == CoordinateType.Latitude)
                {
                    return (Value > 0) ? CoordinateDirection.North : CoordinateDirection.South;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Passes the signed Value through, and DecimalDegrees later drops that sign and takes it
        /// from Direction instead. A negative round, the default, skips rounding; otherwise
        /// Math.Round keeps that many decimals, so 12.51256 with round 3 gives 12.513.
        /// </summary>
        public DecimalDegrees ToDD(int round = -1)
        {
            if (!IsValid)
            {
                // Direction is still computed from NaN here, so the zeroed result carries West or
                // South.
                return new DecimalDegrees(Direction, 0.0);
            }

            double sec = (round >= 0) ? Math.Round(Value, round) : Value;
            return new DecimalDegrees(Direction, sec);
        }

        public DegreesDecimalMinutes ToDDM(int round = -1)
        {
            if (!IsValid)
            {
                return new DegreesDecimalMinutes(Direction, 0.0, 0.0);
            }

            // Works on the absolute value because the hemisphere already lives in Direction. For a
            // longitude of -12.5125: degrees 12, remainder 0.5125 times 60 gives 30.75 minutes,
            // direction West.
            double value = Math.Abs(Value);

            double dd = Math.Floor(value);
            value -= dd;
            value *= 60;

            // Only the minutes are rounded; the whole degrees stay as floored.
            double dec_mins = (round >= 0) ? Math.Round(value, round) : value;
            return new DegreesDecimalMinutes(Direction, dd, dec_mins);
        }

        public DegreesDecimalMinutesSeconds ToDDMS(int round = -1)
        {
            if (!IsValid)
            {
                return new DegreesDecimalMinutesSeconds(Direction, 0.0, 0.0, 0.0);
            }

            double value = Math.Abs(Value);

            // Same split as ToDDM, then one more step: 12.5125 gives 12 degrees, 30.75 minutes
            // floored to 30, and the remaining 0.75 times 60 gives 45 seconds. Only the seconds
            // are rounded.
            double dd = Math.Floor(value);
            value -= dd;
            value *= 60;

            double mins = Math.Floor(value);
            value -= mins;
            value *= 60;

            double secs = (round >= 0) ? Math.Round(value, round) : value;
            return new DegreesDecimalMinutesSeconds(Direction, dd, mins, secs);
        }

        /// <summary>
        /// Prints the full direction name and at least two, at most six minute decimals, so a
        /// longitude of -12.5125 becomes "12° 30.75' West".
        /// </summary>
        public string ToDataHubString()
        {
            var ddm = ToDDM();

            return String.Format("{0:##0}° {1:#0.00####}' {2}", ddm.Degrees, ddm.Minutes, Direction);
        }

        /// <summary>
        /// Pads degrees and the whole minutes to two digits each, so 12.5125 north gives "1230.75N"
        /// and 5.5 north gives "0530.00N". ConvertToDecimalDegrees reads this DDMM.mm form back:
        /// 1230.75N gives 12 + 30.75/60 = 12.5125.
        /// </summary>
        public string ToNMEAString()
        {
            var ddm = ToDDM();
            return String.Format("{0:#00}{1:00.00####}{2}", ddm.Degrees, ddm.Minutes, ddm.DirectionChar);
        }

        public override string ToString()
        {
            return ToNMEAString();
        }

        /// <summary>
        /// A null or non-Coordinate argument fails the pattern match and gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is Coordinate other) && (CoordinateType == other.CoordinateType) && (Math.Abs(Value - other.Value) < _Epsilon);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-add wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                int hash = (37 * 379) + CoordinateType.GetHashCode();
                return (hash * 379) + Value.GetHashCode();
            }
        }

        #region Nested Classes

        /// <summary>
        /// Base of the three display forms. It holds only the hemisphere, infers Latitude or
        /// Longitude from it, and leaves the magnitude to each subclass.
        /// </summary>
        public abstract class CoordinateFormat
        {
            public CoordinateFormat(CoordinateDirection direction)
            {
                Direction = direction;
            }

            public CoordinateDirection Direction { get; }
            public CoordinateType Type
            {
                get
                {
                    if (Direction == CoordinateDirection.North || Direction == CoordinateDirection.South)
                    {
                        return CoordinateType.Latitude;
                    }
                    else if (Direction == CoordinateDirection.East || Direction == CoordinateDirection.West)
                    {
                        return CoordinateType.Longitude;
                    }

                    // Any direction outside the four named values throws.
                    throw new ArgumentException(String.Format("Inalid {0}: {1}", nameof(Direction), Direction));
                }
            }
            public char DirectionChar
            {
                get
                {
                    // First letter of the enum member's name, for example 'N' for North, as used
                    // by the NMEA and ToString outputs.
                    return Direction.ToString()[0];
                }
            }

            /// <summary>
            /// Combines the inferred Type with the signed value from the subclass.
            /// </summary>
            public Coordinate AsCoordinate()
            {
                return new Coordinate(Type, AsDecimalDegrees());
            }

            public abstract double AsDecimalDegrees();

            /// <summary>
            /// Lets code assign any format straight to a Coordinate variable; a null format throws
            /// NullReferenceException from the member call.
            /// </summary>
            public static implicit operator Coordinate(CoordinateFormat format)
            {
                return format.AsCoordinate();
            }
        }

        public class DecimalDegrees : CoordinateFormat
        {
            public DecimalDegrees(CoordinateDirection direction, double degrees)
                : base(direction)
            {
                Degrees = degrees;
            }

            public double Degrees { get; }

            /// <summary>
            /// Takes the magnitude and applies the sign from Direction, so (West, 12.5) and (West,
            /// -12.5) both give -12.5.
            /// </summary>
            public override double AsDecimalDegrees()
            {
                int sign = CoordinateHelper.GetSign(Direction);
                return sign * Math.Abs(Degrees);
            }

            public override string ToString()
            {
                return String.Format("{0}", AsDecimalDegrees());
            }

            public override bool Equals(object obj)
            {
                return (obj is DecimalDegrees other) && (Direction == other.Direction) && (Math.Abs(Degrees - other.Degrees) < _Epsilon);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = (37 * 379) + Degrees.GetHashCode() + 397 + Direction.GetHashCode();
                    return hash;
                }
            }
        }

        public class DegreesDecimalMinutes : CoordinateFormat
        {
            public DegreesDecimalMinutes(CoordinateDirection direction, double degrees, double minutes)
                : base(direction)
            {
                Degrees = degrees;
                Minutes = minutes;
            }

            public double Degrees { get; }
            public double Minutes { get; }

            /// <summary>
            /// Expects non-negative parts, as ToDDM produces: West, 12, 30.75 gives -(12 + 0.5125)
            /// = -12.5125.
            /// </summary>
            public override double AsDecimalDegrees()
            {
                int sign = CoordinateHelper.GetSign(Direction);
                double dd = Degrees + (Minutes / 60.0);
                return sign * dd;
            }

            public override string ToString()
            {
                // Uses the one-letter direction and two to five minute decimals.
                return String.Format("{0}° {1:#0.00###}' {2}", Degrees, Minutes, DirectionChar);
            }

            public override bool Equals(object obj)
            {
                return (obj is DegreesDecimalMinutes other) &&
                    (Direction == other.Direction) && (Math.Abs(Degrees - other.Degrees) < _Epsilon) && (Math.Abs(Minutes - other.Minutes) < _Epsilon);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = (37 * 379) + Degrees.GetHashCode();
                    hash = (hash * 379) + Minutes.GetHashCode() + 397 + Direction.GetHashCode();
                    return hash;
                }
            }
        }

        public class DegreesDecimalMinutesSeconds : CoordinateFormat
        {
            public DegreesDecimalMinutesSeconds(CoordinateDirection direction, double degrees, double minutes, double seconds)
                : base(direction)
            {
                Degrees = degrees;
                Minutes = minutes;
                Seconds = seconds;
            }

            public double Degrees { get; }
            public double Minutes { get; }
            public double Seconds { get; }

            /// <summary>
            /// For North, 12, 30, 45: 12 + 0.5 + 0.0125 = 12.5125.
            /// </summary>
            public override double AsDecimalDegrees()
            {
                int sign = CoordinateHelper.GetSign(Direction);
                double dd = Degrees + (Minutes / 60.0) + (Seconds / 3600.0);
                return sign * dd;
            }

            public override string ToString()
            {
                return String.Format("{0}° {1}' {2:#0.00###}\" {3}", Degrees, Minutes, Seconds, DirectionChar);
            }

            public override bool Equals(object obj)
            {
                return (obj is DegreesDecimalMinutesSeconds other) &&
                    (Direction == other.Direction) && (Math.Abs(Degrees - other.Degrees) < _Epsilon) && (Math.Abs(Minutes - other.Minutes) < _Epsilon) && (Math.Abs(Seconds - other.Seconds) < _Epsilon);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = (37 * 379) + Degrees.GetHashCode();
                    hash = (hash * 379) + Minutes.GetHashCode();
                    hash = (hash * 379) + Seconds.GetHashCode() + 397 + Direction.GetHashCode();
                    return hash;
                }
            }
        }

        #endregion

        /// <summary>
        /// The nested classes are inside Coordinate, so their Equals methods can read this private
        /// constant.
        /// </summary>
        private const double _Epsilon = 0.000001;
    }
}
