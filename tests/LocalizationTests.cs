using Jalnevel.InstallerToolkit.Localization;
using Xunit;

namespace InstallerToolkit.Tests
{
    public class LocalizationTests
    {
        public LocalizationTests() => TestPlatform.Init();

        [Fact]
        public void KeyInResourcesGivesItsText()
        {
            Assert.Equal("Yes", JalnevelLocalization.GetLocalizedString("AnswerYes"));
        }

        [Fact]
        public void MissingKeyComesBackAsItself()
        {
            Assert.Equal("NoSuchKeyAnywhere", JalnevelLocalization.GetLocalizedString("NoSuchKeyAnywhere"));
        }

        [Fact]
        public void AlertKeyResolvesThroughTheAlertsTable()
        {
            Assert.Equal("OK", JalnevelLocalization.GetLocalizedString(LocalizationType.ToolkitInstaller, "OK"));
            Assert.Equal("Error", JalnevelLocalization.GetLocalizedString(LocalizationType.ToolkitInstaller, "Error", "x"));
            Assert.Equal("x", JalnevelLocalization.GetLocalizedString("Error", "x"));
        }
    }
}
