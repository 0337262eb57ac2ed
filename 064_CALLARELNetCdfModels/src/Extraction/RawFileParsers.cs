using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CALLAREL.NetCdf.Models.Extraction
{
    /// <summary>
    /// Factory method mapping to various parser types
    /// </summary>
    public static class RawFileParserFactory
    {
        /// <summary>
        /// Map an int value to an instance of one of the <see cref="IRawFileParser"/> implementations
        /// </summary>
        /// <param name="type">The enum value representing the parsers</param>
        /// <returns>A parser to parse raw_file files</returns>
        public static IRawFileParser CreateRawFileParser(int type)
        {
            // The integer must match the parser numbering: 0 is date first with two spaces, 1 is
            // config first, 2 is Unix seconds, 3 is a compact UTC stamp.
            switch (type)
            {
                case 0:
                    return new RawFileParser_0();
                case 1:
                    return new RawFileParser_1();
                case 2:
                    return new RawFileParser_2();
                case 3:
                    return new RawFileParser_3();
                default:
                    // Any other value throws instead of returning null.
                    throw new ArgumentException($"Parser type {type} is not a valid argument");
            }
        }
    }

    /// <see cref="IRawFileParser"/>
    public class RawFileParser_0 : IRawFileParser
    {
        /// <inheritdoc cref="IRawFileParser.TryParse"/>
        public bool TryParse(string filePath, out RawFile file)
        {
            var fileInfo = new FileInfo(filePath);
            // Only the file name is matched, never the folders, so directory names cannot affect
            // the timestamp.
            var match = _regex.Match(fileInfo.Name);
            if (!match.Success)
            {
                file = null;
                return false;
            }

            // Dots in the name stand in for colons, which file names cannot hold; "2020-01-02
            // 03.04.05Z" becomes "2020-01-02 03:04:05Z" for the "u" pattern.
            var parsedDateTime = match.Groups["DateTime"]
                .Value
                .Replace(".", ":");
            if (!DateTime.TryParseExact(parsedDateTime, "u", _usCultureInfo, DateTimeStyles.None, out var timestamp))
            {
                file = null;
                return false;
            }

            // The "u" pattern yields an unspecified Kind, so it is marked UTC without shifting the
            // clock value.
            file = new RawFile(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc), filePath);

            return true;
        }
        
        //This format doesn't allow for the '_for_finished.dat' to be a group, so we are including it the ConfigName group for string formatting
        private readonly Regex _regex = new Regex("(?<DateTime>.+?)\\s{2}(?<ConfigName>.+)", RegexOptions.Compiled);

        //Set to United States for easier formatting when compared to the end raw file format
        private readonly IFormatProvider _usCultureInfo = CultureInfo.CreateSpecificCulture("en-US");
    }

    /// <see cref="IRawFileParser"/>
    public class RawFileParser_1 : IRawFileParser
    {
        ///<inheritdoc cref="IRawFileParser.TryParse"/>
        public bool TryParse(string filePath, out RawFile file)
        {
            var fileInfo = new FileInfo(filePath);
            var match = _regex.Match(fileInfo.Name);
            if (!match.Success)
            {
                file = null;
                return false;
            }

            var parsedDateTime = match.Groups["DateTime"]
                .Value
                .Replace(".", ":");
            if (!DateTime.TryParseExact(parsedDateTime, "u", _usCultureInfo, DateTimeStyles.None, out var timestamp))
            {
                file = null;
                return false;
            }

            file = new RawFile(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc), filePath);

            return true;
        }

        /// <summary>
        /// The greedy ConfigName takes text up to the last double space, so the DateTime group must
        /// contain no double space; the DateTime group ends at its Z, before the file's suffix.
        /// </summary>
        private readonly Regex _regex = new Regex("(?<ConfigName>.+)\\s{2}(?<DateTime>.+?Z)", RegexOptions.Compiled);

        //Set to United States for easier formatting when compared to the end raw file format
        private readonly IFormatProvider _usCultureInfo = CultureInfo.CreateSpecificCulture("en-US");
    }

    /// <see cref="IRawFileParser"/>
    public class RawFileParser_2 : IRawFileParser
    {
        /// <inheritdoc cref="IRawFileParser.TryParse"/>
        public bool TryParse(string filePath, out RawFile file)
        {
            var fileInfo = new FileInfo(filePath);
            var match = _regex.Match(fileInfo.Name);
            if (!match.Success)
            {
                file = null;
                return false;
            }

            // Non-digit text is ruled out by the regex, but an overlong number fails here and is
            // treated as unparsable.
            if (!long.TryParse(match.Groups["UnixTimeSeconds"].Value, out var unixTimeSeconds))
            {
                file = null;
                return false;
            }

            // Out-of-range seconds throw ArgumentOutOfRangeException instead of returning false;
            // 1577836800 gives 2020-01-01 00:00:00 UTC.
            var offsetTimestamp = DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds);
            file = new RawFile(offsetTimestamp.UtcDateTime, filePath);

            return true;
        }

        //This format doesn't allow for the '_for_finished.dat' to be a group, so we are including it the ConfigName group for string formatting
        private readonly Regex _regex = new Regex("(?<UnixTimeSeconds>\\d+?)_{1}(?<ConfigName>.+)", RegexOptions.Compiled);
    }

    public class RawFileParser_3 : IRawFileParser
    {
        ///<inheritdoc cref="IRawFileParser.TryParse"/>
        public bool TryParse(string filePath, out RawFile file)
        {
            var fileInfo = new FileInfo(filePath);
            var match = _regex.Match(fileInfo.Name);
            if (!match.Success)
            {
                file = null;
                return false;
            }

            var parsedDateTime = match.Groups["DateTime"]
                .Value;
            // Example "20200102T030405Z"; the Z is a literal in the pattern, so the value parses
            // with an unspecified Kind and is marked UTC without shifting the clock value.
            if (!DateTime.TryParseExact(parsedDateTime, "yyyyMMddTHHmmssZ", CultureInfo.CurrentCulture, DateTimeStyles.None, out var timestamp))
            {
                file = null;
                return false;
            }

            file = new RawFile(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc), filePath);

            return true;
        }
        /// <summary>
        /// The lazy DateTime group stops at the first underscore, so the stamp itself must contain
        /// none.
        /// </summary>
        private readonly Regex _regex = new Regex("(?<DateTime>.+?)_{1}(?<ConfigName>.+)", RegexOptions.Compiled);
    }
}
