/*
 * Parses date-time fields against a fixed list of exact formats, using en-US conventions, and
 * returns the result as UTC.
 */
using System;
using System.Globalization;

namespace CALLAREL.Parsing
{
    public class DateTimeCategoryDataParser : CategoryDataParser<DateTimeData>
    {
        private static readonly CultureInfo _cultureInfo = CultureInfo.CreateSpecificCulture("en-US");

        private readonly string[] _formats;

        public DateTimeCategoryDataParser(
            string category,
            string[] formats)
            : base(category, ValueType.DateTime)
        {
            _formats = formats;
        }

        /// <summary>
        /// Each format is tried in turn. AssumeUniversal treats text without an offset as UTC, and
        /// ToUniversalTime then leaves the result with Kind Utc. Text matching no format throws
        /// FormatException.
        /// </summary>
        public override DateTimeData Parse(string value)
            => new DateTimeData(DateTime.ParseExact(
                value,
                _formats,
                _cultureInfo,
                DateTimeStyles.AssumeUniversal)
                .ToUniversalTime());
    }
}
