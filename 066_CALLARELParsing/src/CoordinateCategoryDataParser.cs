/*
 * Turns a coordinate field into a signed CoordinateData. Subclasses supply ParseFormat for the
 * numeric part, and this base class applies the hemisphere letter that may follow a comma.
 */
using System;

namespace CALLAREL.Parsing
{
    public abstract class CoordinateCategoryDataParser : CategoryDataParser<CoordinateData>
    {
        private const char _separator = ',';

        public CoordinateCategoryDataParser(
            string category,
            CoordinateType coordinateType)
            : base(category, ValueType.Coordinate)
        {
            CoordinateType = coordinateType;
        }

        public CoordinateType CoordinateType { get; }
        public abstract CoordinateFormat Format { get; }

        /// <summary>
        /// The value and the direction arrive joined by a comma, as DelimitedDataFieldParser builds
        /// them. For example, "4530.25,S" under the degrees-minutes parser gives -45.504167. With
        /// one component, or with more than two, no direction is read and the value stays positive.
        /// </summary>
        public override CoordinateData Parse(string dataFieldValue)
        {
            var components = dataFieldValue.Split(_separator);
            var value = ParseFormat(components[0]);
            var direction = (RelativeDirection) (components.Length == 2 ? ParseDirection(components[1]) : RelativeDirection.Positive);
            value *= direction == RelativeDirection.Positive ? 1 : -1;
            return new CoordinateData(new Observations.Coordinate(CoordinateType, value));
        }

        /// <summary>
        /// Only the upper-case letters S, W, N and E are accepted. Any other text throws, and
        /// TryParse turns that into an error result.
        /// </summary>
        protected RelativeDirection ParseDirection(string direction)
        {
            switch (direction)
            {
                case "S":
                case "W":
                    return RelativeDirection.Negative;

                case "N":
                case "E":
                    return RelativeDirection.Positive;

                default:
                    throw new ArgumentException("Unknown direction: " + direction);
            }
        }

        protected abstract double ParseFormat(string value);
    }
}
