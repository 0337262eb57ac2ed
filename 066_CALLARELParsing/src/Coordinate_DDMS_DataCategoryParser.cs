/*
 * Reads degrees, two-digit minutes and decimal seconds packed together with no separators, and
 * converts them to decimal degrees.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CALLAREL.Parsing
{
    public sealed class Coordinate_DDMS_DataCategoryParser : CoordinateCategoryDataParser
    {
        /// <summary>
        /// The pattern is not anchored, so the first match anywhere in the value counts. The
        /// seconds need a decimal point, so "1234512" with no fraction fails to match.
        /// </summary>
        private readonly Regex _regex = new Regex(@"(?<Degrees>\d{1,3})(?<Minutes>\d{2})(?<Seconds>\d{2}\.\d+)", RegexOptions.Compiled);

        public Coordinate_DDMS_DataCategoryParser(
            string category,
            CoordinateType coordinateType)
            : base(category, coordinateType)
        { }

        public override CoordinateFormat Format => CoordinateFormat.DegreesDecimalMinutesSeconds;

        protected override double ParseFormat(string value)
        {
            var match = _regex.Match(value);
            if (!match.Success)
            {
                throw new ArgumentException("Cannot parse value " + value);
            }

            var degrees = Double.Parse(match.Groups["Degrees"].Value);
            var minutes = Double.Parse(match.Groups["Minutes"].Value);
            var seconds = Double.Parse(match.Groups["Seconds"].Value, CultureInfo.InvariantCulture);

            // For example, "1234512.5" splits as 123, 45 and 12.5, which gives 123 + 0.75 +
            // 0.003472 = 123.753472.
            return degrees + (minutes / 60) + (seconds / 3600);
        }
    }
}
