/*
 * Reads degrees followed directly by decimal minutes, and converts them to decimal degrees.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CALLAREL.Parsing
{
    public sealed class Coordinate_DDM_DataCategoryParser : CoordinateCategoryDataParser
    {
        /// <summary>
        /// The degrees take up to three digits greedily, then backtrack so that exactly two digits
        /// sit before the minutes' decimal point. So "4530.25" splits as 45 and 30.25, and
        /// "12330.5" splits as 123 and 30.5.
        /// </summary>
        private readonly Regex _regex = new Regex(@"(?<Degrees>\d{1,3})(?<Minutes>\d{2}\.\d+)", RegexOptions.Compiled);

        public Coordinate_DDM_DataCategoryParser(
            string category,
            CoordinateType coordinateType)
            : base(category, coordinateType)
        { }

        public override CoordinateFormat Format => CoordinateFormat.DegreesDecimalMinutes;

        protected override double ParseFormat(string value)
        {
            var match = _regex.Match(value);
            if (!match.Success)
            {
                throw new ArgumentException("Cannot parse value " + value);
            }

            var degrees = Double.Parse(match.Groups["Degrees"].Value, CultureInfo.InvariantCulture);
            var minutes = Double.Parse(match.Groups["Minutes"].Value, CultureInfo.InvariantCulture);

            // For "4530.25" this gives 45 + 30.25/60 = 45.504167.
            return degrees + (minutes / 60);
        }
    }
}
