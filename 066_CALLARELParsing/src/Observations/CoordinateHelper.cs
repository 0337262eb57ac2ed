/*
 * Static helpers that turn coordinate text into signed decimal degrees and measure distances
 * between such coordinates. Text in degree-and-minute form with a degree sign and an apostrophe is
 * first normalised into a compact DDMM.mm number followed by a direction letter, which
 * ConvertToDecimalDegrees then splits into degrees and minutes; plain numbers pass through
 * unchanged. Failures are logged and reported as Double.MinValue, which the string-based distance
 * overload turns into a null result. GetTracklineDistance sums those leg distances along a path,
 * and GetSign maps hemispheres to signs for the nested formats in Coordinate.
 */
using System;
using System.Text.RegularExpressions;

namespace CALLAREL.Parsing.Observations
{
    public static class CoordinateHelper
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built and compiled only on the first access to Value. It expects 2 to 3 degree digits,
        /// the degree sign, one whitespace, 1 to 2 minute digits with a required fractional part,
        /// an apostrophe, whitespace and a direction word in any case.
        /// </summary>
        private static readonly Lazy<Regex> _dataHubRegex = new Lazy<Regex>(() =>
            new Regex(@"(?<degrees>\d{2,3})°\s(?<mins>\d{1,2})\.(?<dec_mins>\d+)'\s(?<dir>north|south|east|west)",
                      RegexOptions.Compiled | RegexOptions.IgnoreCase));
        private static readonly Lazy<Regex> _nmeaRegex = new Lazy<Regex>(() =>
            new Regex(@"$(?<dd>\d{4,5}.\d+)(?<dir>[NSEW])^", RegexOptions.Compiled));

        /// <summary>
        /// Every AsDecimalDegrees in Coordinate applies its hemisphere through this; an undefined
        /// enum value throws.
        /// </summary>
        public static int GetSign(CoordinateDirection direction)
        {
            switch (direction)
            {
                case CoordinateDirection.North:
                case CoordinateDirection.East:
                    {
                        return 1;
                    }
                case CoordinateDirection.South:
                case CoordinateDirection.West:
                    {
                        return -1;
                    }
                default:
                    {
                        throw new ArgumentException(String.Format("Cannot get sign for {0}: {1}", nameof(CoordinateDirection), direction));
                    }
            }
        }

        /// <summary>
        /// Same mapping as GetSign, returned as an enum value instead of a number.
        /// </summary>
        public static RelativeDirection GetRelativeDirection(CoordinateDirection direction)
        {
            switch (direction)
            {
                case CoordinateDirection.North:
                case CoordinateDirection.East:
                    {
                        return RelativeDirection.Positive;
                    }
                case CoordinateDirection.South:
                case CoordinateDirection.West:
                    {
                        return RelativeDirection.Negative;
                    }
                default:
                    {
                        throw new ArgumentException(String.Format("Cannot get {0} for {1}: {2}", nameof(RelativeDirection), nameof(CoordinateDirection), direction));
                    }
            }
        }

        public static double ConvertToDecimalDegrees(string coordinate)
        {
            // Stays Double.MinValue for null, empty or unparsable input; callers compare against
            // this value to detect failure.
            double decimalDegrees = Double.MinValue;

            try
            {
                if (!String.IsNullOrEmpty(coordinate))
                {
                    // An apostrophe marks the degree-and-minute text form, which is rewritten into
                    // the DDMM.mm form handled below.
                    if (coordinate.Contains(@"'"))
                    {
                        // Pads single-digit minutes, so "12° 5.5' North" becomes "12° 05.5'
                        // North". Without it the stripped text "125.5N" would read as 1 degree and
                        // 25.5 minutes.
                        coordinate = Regex.Replace(coordinate, @"°\s(?<mins>\d{1})\.", match =>
                            {
                                return "0" + match.Groups["mins"].Value + ".";
                            });

                        // Removes apostrophes, whitespace and degree signs: "12° 05.5' North"
                        // becomes "1205.5North".
                        coordinate = Regex.Replace(coordinate, @"['\s°]", String.Empty);
                        // Replaces the direction word with its upper-case initial, giving
                        // "1205.5N".
                        coordinate = Regex.Replace(coordinate, @"(North|South|East|West)",
                            match => { return String.Format("{0}", match.Value[0]).ToUpper(); }, RegexOptions.IgnoreCase);
                    }

                    // A trailing direction letter selects DDMM.mm parsing of everything before it.
                    if (coordinate.EndsWith("N") || coordinate.EndsWith("S") || coordinate.EndsWith("E") || coordinate.EndsWith("W"))
                    {
                        if (Double.TryParse(coordinate.Substring(0, coordinate.Length - 1), out double number))
                        {
                            // The cast truncates toward zero; it does not round. For example,
                            // 1230.5 gives 12 degrees and 30.5/60 minutes,
                            // so the result is 12.50833.
                            int degrees = (int)(number / 100);
                            double minutes = (number - degrees * 100) / 60;

                            // For 1205.5: degrees 12, minutes (1205.5 - 1200) / 60 = 0.091667,
                            // result 12.091667.
                            decimalDegrees = degrees + minutes;

                            if (coordinate.EndsWith("S") || coordinate.EndsWith("W"))
                            {
                                decimalDegrees *= -1;
                            }
                        }
                    }
                    else
                    {
                        // Without a direction letter the text is taken as decimal degrees already,
                        // such as "-12.5125".
                        if (Double.TryParse(coordinate, out double dd))
                        {
                            decimalDegrees = dd;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and the result stays at the failure value.
                _logger.Error(e, "Error converting coordinate to decimal degrees");
            }


            return decimalDegrees;
        }

        /// <summary>
        /// Applies the same normalisation as ConvertToDecimalDegrees, then reprints the number with
        /// default double formatting: "12° 5.5' North" gives "1205.5N", and "1230.50N" gives
        /// "1230.5N". Null or empty input throws inside the try, is logged, and comes back
        /// unchanged. If the number does not parse, the normalised text is returned, not the
        /// original.
        /// </summary>
        public static string ConvertDataHubToNMEAFormat(string coordinate)
        {
            try
            {
                if (coordinate.Contains(@"'"))
                {
                    coordinate = Regex.Replace(coordinate, @"°\s(?<mins>\d{1})\.", match =>
                    {
                        return "0" + match.Groups["mins"].Value + ".";
                    });

                    coordinate = Regex.Replace(coordinate, @"['\s°]", String.Empty);
                    coordinate = Regex.Replace(coordinate, @"(North|South|East|West)",
                        match => { return String.Format("{0}", match.Value[0]).ToUpper(); }, RegexOptions.IgnoreCase);
                }

                // Drops the final direction letter; an empty string makes the length -1 and
                // throws, which the catch below handles.
                if (Double.TryParse(coordinate.Substring(0, coordinate.Length - 1), out double decDegrees))
                {
                    return String.Format("{0}{1}", decDegrees, coordinate[coordinate.Length - 1]);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error converting coordinate to NMEA format");
            }

            return coordinate;
        }

        /// <summary>
        /// Accepts either case; any other character throws ArgumentException whose message is the
        /// parameter name.
        /// </summary>
        public static CoordinateDirection GetDirection(char dirChar)
        {
            if (dirChar == 'N' || dirChar == 'n')
            {
                return CoordinateDirection.North;
            }
            else if (dirChar == 'S' || dirChar == 's')
            {
                return CoordinateDirection.South;
            }
            else if (dirChar == 'E' || dirChar == 'e')
            {
                return CoordinateDirection.East;
            }
            else if (dirChar == 'W' || dirChar == 'w')
            {
                return CoordinateDirection.West;
            }

            throw new ArgumentException(nameof(dirChar));
        }

        public static CoordinateDirection GetDirection(string dir)
        {
            // Trimming and upper-casing let "south" or " e" resolve by their first letter; an
            // empty or all-whitespace string throws IndexOutOfRangeException at dir[0].
            dir = dir.Trim().ToUpper();
            return GetDirection(dir[0]);
        }

        public static double? GetRhumblineDistance(double lat1, double lon1, double lat2, double lon2, bool round = true)
        {
            return Spatial.SpatialUtilities.GetRhumblineDistance(
                new Spatial.GeographicPoint(lat1, lon1), new Spatial.GeographicPoint(lat2, lon2), round);
        }

        /// <summary>
        /// Converts all four texts first, and if any of them fails the result is null instead of a
        /// distance built from the failure value.
        /// </summary>
        public static double? GetRhumblineDistance(string lat1String, string lon1String, string lat2String, string lon2String, bool round = true)
        {
            double? result;

            double lat1 = ConvertToDecimalDegrees(lat1String);
            double lon1 = ConvertToDecimalDegrees(lon1String);
            double lat2 = ConvertToDecimalDegrees(lat2String);
            double lon2 = ConvertToDecimalDegrees(lon2String);

            if (lat1 == Double.MinValue || lon1 == Double.MinValue || lat2 == Double.MinValue || lon2 == Double.MinValue)
            {
                result = default;
            }
            else
            {
                result = GetRhumblineDistance(lat1, lon1, lat2, lon2, round);
            }

            return result;
        }


        /// <summary>
        /// Each tuple is one point, with Item1 passed as latitude and Item2 as longitude. Points
        /// are joined in order, so A, B, C give legs A-B and B-C; fewer than two points give 0.
        /// </summary>
        public static double? GetTracklineDistance(params Tuple<string, string>[] coordinates)
        {
            double? result;

            double distance = 0;

            for (int i = 0; i < coordinates.Length - 1; ++i)
            {
                var start = coordinates[i];
                var end = coordinates[i + 1];

                // Legs are left unrounded so rounding happens once on the total instead of adding
                // up on every leg.
                double? tracklineDistance = GetRhumblineDistance(start.Item1, start.Item2, end.Item1, end.Item2, false);
                if (tracklineDistance.HasValue)
                {
                    distance += tracklineDistance.Value;
                }
                else
                {
                    _logger.Error("Error calculating trackline distance, unable to compute distance between passed points (" +
                                    start.Item1 + ", " + start.Item2 + ") and (" + end.Item1 + ", " + end.Item2 + ")");
                    // One failing leg makes the whole result null, after logging both points of
                    // that leg.
                    result = default;
                    return result;
                }
            }

            result = Math.Round(distance, 5);

            return result;
        }
    }
}
