/*
 * Writes settings through AppSettingsManager and reads them back typed, with a fallback for values
 * that are missing or do not parse.
 */
using CALLAREL.AppConfiguration;
using Xunit;

namespace CALLAREL.Tests
{
    public class AppConfigurationTests
    {
        [Fact]
        public void PersistedSettingIsReadBackTypedAndBadValuesFallBack()
        {
            AppSettingsManager.AddUpdateAppSetting("Logging.Stopped", true);
            Assert.True(AppSettingsManager.GetSetting("Logging.Stopped", false));

            AppSettingsManager.AddUpdateAppSetting("Logging.Stopped", "not a bool");
            // The stored text does not parse as a bool, so TryGetSetting reports failure instead
            // of throwing.
            Assert.False(AppSettingsManager.TryGetSetting("Logging.Stopped", out bool _));
            Assert.Equal("fallback", AppSettingsManager.ReadSetting("Missing.Key", "fallback"));
        }
    }
}
