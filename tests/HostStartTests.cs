using Xunit;

namespace InstallerToolkit.Tests
{
    [Collection("App")]
    public class HostStartTests
    {
        readonly AppSession app;

        public HostStartTests(AppSession app) => this.app = app;

        [Fact]
        public void FirstLaunchAsksForTheLoginThenOffersTheMenu()
        {
            string shown = app.Do();
            Assert.Contains("[LoginView]", shown);
            shown = app.Do("type 1 installer@example.com", "type 2 install-test-1", "tap 3");
            Assert.Contains("[LandingView]", shown);
            shown = app.Do("menu");
            Assert.Contains("Systems", shown);
            Assert.Contains("Settings", shown);
        }
    }
}
