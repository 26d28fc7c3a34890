using System;
using Jalnevel.InstallerToolkit;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// AppVersionChecker's reading of the version manifest for a given app version (its own
    /// unit-testing mode, no download): which version counts as newer, disabled or too old, and
    /// which release's controls apply. Settings are shared with the running app, so each test
    /// puts back the stand-in manifest's values for 1.0.0.
    /// </summary>
    [Collection("App")]
    public class AppVersionRulesTests : IDisposable
    {
        public AppVersionRulesTests(AppSession app)
        {
        }

        static string Manifest(string latest, string warn, string oldest, string disabled = "") =>
            "{\"mobileApps\":[{\"name\":\"Installer.Toolkit.Android\",\"latestVersion\":\"" + latest + "\",\"warnIfOlderThanVersion\":\"" + warn
            + "\",\"oldestSupportedVersion\":\"" + oldest + "\",\"disabledVersions\":[" + disabled + "]}],"
            + "\"appSpecificControls\":[{\"name\":\"Installer.Toolkit\",\"appVersions\":["
            + "{\"appVersion\":\"1.0.1\",\"acBatterySupport\":false},{\"appVersion\":\"1.0.10\",\"acBatterySupport\":true}]}]}";

        static AppVersionChecker Read(string appVersion, string manifest)
        {
            var checker = new AppVersionChecker(true);
            checker.UpdateAppInfoFromEnlighten(true, appVersion, manifest).Wait();
            return checker;
        }

        public void Dispose()
        {
            var checker = Read("1.0.0", Manifest("1.0.0", "1.0.0", "1.0.0"));
            checker.isThereNewAppStoreVersion(checker.getDeviceVersion());
        }

        [Fact]
        public void StoreVersionIsNewerByNumberAndNotWhenInstalled()
        {
            var checker = Read("1.0.9", Manifest("1.0.10", "1.0.0", "1.0.0"));
            Assert.True(checker.isThereNewAppStoreVersion(checker.getDeviceVersion()));
            checker = Read("1.0.10", Manifest("1.0.10", "1.0.0", "1.0.0"));
            Assert.False(checker.isThereNewAppStoreVersion(checker.getDeviceVersion()));
        }

        [Fact]
        public void DisabledWhenListedOrOlderThanOldestSupported()
        {
            var checker = Read("1.0.9", Manifest("1.0.10", "1.0.0", "1.0.0", "\"1.0.9\""));
            Assert.True(checker.isCurrentlyDisabled(checker.getDeviceVersion()));
            checker = Read("1.0.9", Manifest("1.0.10", "1.0.0", "1.0.0"));
            Assert.False(checker.isCurrentlyDisabled(checker.getDeviceVersion()));
            checker = Read("1.0.9", Manifest("1.0.10", "1.0.0", "1.0.10"));
            Assert.True(checker.isCurrentlyDisabled(checker.getDeviceVersion()));
        }

        [Fact]
        public void WarnsOnlyBelowWarnVersion()
        {
            var checker = Read("1.0.9", Manifest("1.0.10", "1.0.10", "1.0.0"));
            Assert.True(checker.IsTooOldShouldWarn(checker.getDeviceVersion()));
            checker = Read("1.0.10", Manifest("1.0.10", "1.0.10", "1.0.0"));
            Assert.False(checker.IsTooOldShouldWarn(checker.getDeviceVersion()));
        }

        [Fact]
        public void ControlsComeFromTheAppsOwnRelease()
        {
            bool valid;
            Assert.True(Read("1.0.10", Manifest("1.0.10", "1.0.0", "1.0.0")).acbSupportEnabled(out valid));
            Assert.True(valid);
            Read("1.0.2", Manifest("1.0.10", "1.0.0", "1.0.0")).acbSupportEnabled(out valid);
            Assert.False(valid);
        }
    }
}
