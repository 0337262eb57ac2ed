/*
 * Tests AppSettingsRepository against a live database: adding and updating a setting, reading a
 * missing key, the environment-variable override of the current ship, and output file names with
 * the raw-file parser that reads them back.
 */
using System;
using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using Xunit;

namespace CALLAREL.Tests.Shared
{
    /// <summary>
    /// Against the local MariaDB database callarel (db/callarel.sql). Keys the tests change are
    /// put back afterwards.
    /// </summary>
    public class AppSettingsRepositoryTests
    {
        private readonly AppSettingsRepository _repo = new AppSettingsRepository();

        /// <summary>
        /// Records the key's previous value, sets the new one and runs the test. The previous state
        /// is restored through the EF context rather than the repository. When the key did not
        /// exist before (GetApplicationSetting returned null), its row is removed; otherwise the
        /// old value is written back.
        /// </summary>
        private void withSetting(string key, string value, Action test)
        {
            string before = _repo.GetApplicationSetting(key);
            try
            {
                _repo.SetApplicationSetting(key, value);
                test();
            }
            finally
            {
                using (var context = new callarelEntities())
                {
                    var row = context.app_settings.Find(key);
                    if (before == null) context.app_settings.Remove(row);
                    else row.setting_value = before;
                    context.SaveChanges();
                }
            }
        }

        [Fact]
        public void SettingIsAddedThenUpdatedAndMissingKeysReadAsNull()
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) makes the key certain to be
            // absent, so the next line checks that a missing key reads as null.
            string key = "Tests.Setting." + Guid.NewGuid().ToString("N");
            Assert.Null(_repo.GetApplicationSetting(key));

            withSetting(key, "first", () =>
            {
                // Setting a key that already exists updates its value instead of adding a second
                // entry.
                _repo.SetApplicationSetting(key, "second");
                Assert.Equal("second", _repo.GetApplicationSetting(key));
                Assert.Contains(_repo.GetApplicationSettings(), s => s.Key == key && s.Value == "second");
            });
        }

        [Fact]
        public void EnvironmentVariableOverridesTheStoredShip()
        {
            withSetting("CurrentShipID", "7", () =>
            {
                Assert.Equal(7, _repo.GetCurrentShipID());
                Assert.False(_repo.ShipIsOverridden);
                try
                {
                    // With DevCurrentShipID set to "12", that value wins over the stored 7. The
                    // finally block clears the variable so that later tests read the stored ship.
                    Environment.SetEnvironmentVariable("DevCurrentShipID", "12");
                    Assert.Equal(12, _repo.GetCurrentShipID());
                    Assert.True(_repo.ShipIsOverridden);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("DevCurrentShipID", null);
                }
            });
        }

        [Theory]
        [InlineData(0, "2020-01-02 03.04.05Z  GPS_GGA.RAW.log")]
        [InlineData(1, "GPS_GGA  2020-01-02 03.04.05Z.RAW.log")]
        [InlineData(2, "1577934245_GPS_GGA.RAW.log")]
        [InlineData(3, "20200102T030405Z_GPS_GGA.RAW.log")]
        public void OutputFileNameFollowsTheConfiguredFormatAndIsReadBackByItsParser(int format, string expected)
        {
            var start = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            withSetting("OutputFileNameFormat", format.ToString(), () =>
            {
                var name = _repo.GetOutputFilename("GPS/GGA", start, "RAW", "log");
                Assert.Equal(expected, name);
                // The parser made for the same format number reads the name back from a full path
                // and must recover the start time exactly.
                Assert.True(CALLAREL.NetCdf.Models.Extraction.RawFileParserFactory.CreateRawFileParser(format).TryParse("/data/RAW DATA/" + name, out var file));
                Assert.Equal(start, file.Timestamp);
            });
        }
    }
}
