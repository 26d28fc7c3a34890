using Xunit;

namespace InstallerToolkit.Tests
{
    [Collection("App")]
    public class HostStartTests
    {
        readonly AppSession app;

        public HostStartTests(AppSession app) => this.app = app;

        [Fact]
        public void AppStartsAtHomeWithItsMenu()
        {
            Assert.Contains("[LandingView]", app.Home());
            string menu = app.Do("menu");
            foreach (var item in new[] { "Home", "Connect to Envoy", "Systems", "Settings", "Video Library" })
                Assert.Contains(item, menu);
            app.Do("back");
        }
    }
}
