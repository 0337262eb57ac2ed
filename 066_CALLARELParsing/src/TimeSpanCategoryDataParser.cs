/*
 * Parses time fields against a list of exact formats, using en-US conventions.
 */
using System;
using System.Globalization;

namespace CALLAREL.Parsing
{
    public class TimeSpanCategoryDataParser : CategoryDataParser<TimeSpanData>
    {
        private static readonly CultureInfo _cultureInfo = CultureInfo.CreateSpecificCulture("en-US");

        private readonly string[] _formats;

        public TimeSpanCategoryDataParser(
            string category,
            string[] formats)
            : base(category, ValueType.TimeSpan)
        {
            _formats = formats;
        }

        /// <summary>
        /// The formats are tried in turn, with no style flags. Text matching none of them throws
        /// FormatException, which TryParse turns into a TimeSpan.MinValue result.
        /// </summary>
        public override TimeSpanData Parse(string value)
            => new TimeSpanData(TimeSpan.ParseExact(
                value,
                _formats,
                _cultureInfo));
    }
}
