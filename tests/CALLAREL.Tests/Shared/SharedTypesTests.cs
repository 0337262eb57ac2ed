/*
 * Unit tests of shared helpers: distances between GeographicPoints, packed coordinate parsing, end
 * dates of configuration releases, unit conversion by enum id, name expansion, DateTime truncation
 * and a ConcurrentDictionary extension. Each test builds its inputs inline and checks exact or
 * rounded results.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using CALLAREL.Extensions;
using CALLAREL.Spatial;
using CALLAREL.Units;
using RENVARIA.Common.Extensions;
using Xunit;

namespace CALLAREL.Tests.Shared
{
    public class SharedTypesTests
    {
        [Fact]
        public void GreatCircleDistanceIsInNauticalMiles()
        {
            // One degree of latitude is 60 nautical miles (60.04 with a 6371 km Earth).
            Assert.Equal(60.04, new GeographicPoint(10, 20).Distance(new GeographicPoint(11, 20)), 2);
            // Two points built from the same coordinates compare equal by value, not by reference.
            Assert.Equal(new GeographicPoint(10, 20), new GeographicPoint(10, 20));
        }

        [Fact]
        public void RhumbLineAlongAParallelGoesTheShortWayAcrossTheDateLine()
        {
            // 2 degrees of longitude at 60 N: 120.08 * cos 60 = 60.04 nm, not the long way round.
            Assert.Equal(60.04, SpatialUtilities.GetRhumblineDistance(new GeographicPoint(60, 179), new GeographicPoint(60, -179)).Value, 2);
        }

        [Fact]
        public void PackedCoordinateConvertsItsWholeDegreesAndMinutes()
        {
            // Packed form is degrees then minutes: 12 + 59/60 = 12.98333, checked to four
            // decimals.
            Assert.Equal(12.9833, CALLAREL.Parsing.Observations.CoordinateHelper.ConvertToDecimalDegrees("1259.00N"), 4);
            // A W hemisphere gives a negative result: 123 + 59/60 = 123.98333, then negated.
            Assert.Equal(-123.9833, CALLAREL.Parsing.Observations.CoordinateHelper.ConvertToDecimalDegrees("12359.00W"), 4);
        }

        [Fact]
        public void OlderReleasesSharingAnIdEndBeforeTheNextNewerRelease()
        {
            Guid x = Guid.NewGuid(), y = Guid.NewGuid();
            // Releases are listed newest first; only the newest gets x, and the two older ones
            // share y.
            var releases = new[] { new DateTime(2020, 1, 3), new DateTime(2020, 1, 2), new DateTime(2020, 1, 1) }.Select((t, i) =>
                new CALLAREL.CFEModel.Models.ConfigurationReleaseModel { XmlReleaseID = i == 0 ? x : y, ReleaseTimestamp = t });
            var ranges = CALLAREL.Parsing.ConfigurationUtils.GetConfigRanges(releases);
            // The newest has no end (null); both y releases end one millisecond before 2020-01-03,
            // so the oldest does not end at the middle one.
            Assert.Equal(new DateTime?[] { null, new DateTime(2020, 1, 3).AddMilliseconds(-1), new DateTime(2020, 1, 3).AddMilliseconds(-1) }, ranges.Select(r => r.EndDate));
        }

        [Fact]
        public void UnitsConvertBetweenEnumIds()
        {
            var conversion = new UnitsConversion();
            // 212 °F converts as (212 - 32) * 5 / 9 = 100 °C, compared to six decimals.
            Assert.Equal(100.0, conversion.Convert((int)UnitsConverterCollection.degree_fahrenheit, (int)UnitsConverterCollection.degree_celsius, 212.0), 6);
            // Pins the enum's number, because Convert takes plain int ids.
            Assert.Equal(14, (int)UnitsConverterCollection.degree_celsius);
        }

        [Fact]
        public void NamesExpandIntoWordsKeepingAcronyms()
        {
            // Expanded enum names are looked up by name in the database (ref data source reasons).
            Assert.Equal("Failed Message Restoration", "FailedMessageRestoration".ExpandString());
            // The capital run "ID" stays one word.
            Assert.Equal("Ship ID", "ShipID".ExpandString());
            // With true the result is lower-case, and the acronym stays whole after the separator.
            Assert.Equal("sensor-id", "SensorID".InsertBetweenCaps("-", true));
        }

        [Fact]
        public void TruncateCutsToTheIntervalAndKeepsTheKind()
        {
            var t = new DateTime(2020, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
            // An interval of one second drops the 678 milliseconds.
            var truncated = t.Truncate(TimeSpan.TicksPerSecond);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), truncated);
            Assert.Equal(DateTimeKind.Utc, truncated.Kind);
            // End of day is the last tick before the next midnight.
            Assert.Equal(new DateTime(2020, 1, 3).AddTicks(-1), t.ToEndOfDay());
        }

        [Fact]
        public void TryAddOrUpdateReplacesAnExistingValue()
        {
            var values = new ConcurrentDictionary<int, string>();
            Assert.True(values.TryAddOrUpdate(1, "a"));
            // The second call returns true for an existing key too, and the value is replaced.
            Assert.True(values.TryAddOrUpdate(1, "b"));
            Assert.Equal("b", values[1]);
        }
    }
}
