using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

using static InstallerToolkit.Tests.AppSession;

namespace InstallerToolkit.Tests
{
    /// <summary>Jobs 28, 29, 30, 32 and 34 of JOBS.md as typed on the text screen.</summary>
    [Collection("App")]
    public class DownloadsHelpAndSupportScreenTests
    {
        readonly AppSession app;

        public DownloadsHelpAndSupportScreenTests(AppSession app) => this.app = app;

        /// <summary>The number of the first item after the label's line on the last screen shown.</summary>
        static string ItemAfter(string shown, string label)
        {
            var lines = shown.Split('\n');
            int at = Array.FindLastIndex(lines, l => l.Trim() == label);
            return lines.Skip(at + 1).Select(l => Regex.Match(l, @"^\s*\[(\d+)\]")).First(m => m.Success).Groups[1].Value;
        }

        string Setting(string key) =>
            JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(app.DataFolder, "settings.json")))
                .GetValueOrDefault(key);

        /// <summary>The screen again until it shows what is looked for (a download or a timer finishing).</summary>
        string Until(string text, int seconds = 20)
        {
            string shown = app.Do();
            for (var end = DateTime.Now.AddSeconds(seconds); !shown.Contains(text) && DateTime.Now < end; shown = app.Do())
                Thread.Sleep(300);
            return shown;
        }

        static bool WaitFor(Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end;)
                Thread.Sleep(300);
            return done();
        }

        [Fact]
        public void EnvoyDownloadsAreStoredDeletedAndNeedFreeSpace()
        {
            string library = Path.Combine(app.DataFolder, "Library");
            Func<bool> softwareHere = () => Directory.Exists(Path.Combine(library, "BundleFull")) &&
                Directory.GetFiles(Path.Combine(library, "BundleFull"), "*.eepkg").Length > 0;
            // Logged in, the app downloads all three by itself.
            app.Home();
            Assert.True(WaitFor(() => softwareHere() && File.Exists(Path.Combine(library, "help", "envoyhelp_en_1", "Default.htm")) &&
                Directory.GetFiles(Path.Combine(library, "profiles")).Length > 0));

            string shown = app.Open("Settings");
            shown = app.Do("tap " + Item(shown, "#EnvoyDownloadCell"));
            Assert.Equal(3, Regex.Matches(shown.Substring(shown.LastIndexOf("[EnvoyDownloadPage]")), "Download Complete").Count);
            string cellular = Setting("AutoDownloadCellular");
            shown = app.Do("toggle " + Item(shown, "#SoftwareAutoDownloadSwitch"), "toggle " + Item(shown, "#CellularDownloadSwitch"));
            Assert.Equal("False", Setting("AutoDownloadEnvoySw"));
            Assert.NotEqual(cellular, Setting("AutoDownloadCellular"));

            shown = app.Do("back");
            shown = app.Do("tap " + Item(shown, "#SupportCell"));
            shown = app.Do("tap " + Item(shown, "Delete Envoy Software"), "answer 1");
            Assert.Contains("ALERT (EnvoySoftwareUpdateDeletedManual)", shown);
            Assert.False(softwareHere());
            shown = app.Do("answer 1");
            shown = Until("Download Now");
            Environment.SetEnvironmentVariable("HOST_FREE_BYTES", "1000000");
            try
            {
                shown = app.Do("tap " + Item(shown, "Download Now"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOST_FREE_BYTES", null);
            }
            Assert.Contains("ALERT (CannotDownloadSoftware)", shown);
            shown = app.Do("answer 0", "tap " + Item(shown, "Download Now"));
            Assert.True(WaitFor(softwareHere));

            shown = Until("Download Complete");
            app.Do("toggle " + Item(shown, "#SoftwareAutoDownloadSwitch"), "toggle " + Item(shown, "#CellularDownloadSwitch"));
            Assert.Equal("True", Setting("AutoDownloadEnvoySw"));
        }

        [Fact]
        public void VideoLibraryListsTheVideosAndApModeHelpIsAcknowledged()
        {
            Assert.True(WaitFor(() => Directory.Exists(Path.Combine(app.DataFolder, "Library", "videos", "envoy_ap_mode"))));
            string shown = app.Open("Video Library");
            Assert.Contains("Installing an Envoy", shown);
            Assert.Matches(@"\(video\) file://\S+/videos/envoy_intro/envoy_intro_\w+\.mp4", shown);
            Assert.Contains("(video) https://s3.amazonaws.com/mobile-videos.solarportal.example/assigning_microinverters/all/world/en/assigning_microinverters.mp4", shown);

            // With no Envoy found, Connect to Envoy offers the access-point help after its 10 s.
            string addresses = Environment.GetEnvironmentVariable("ENVOY_ADDRESSES");
            Environment.SetEnvironmentVariable("ENVOY_ADDRESSES", "");
            try
            {
                app.Open("Connect to Envoy");
                shown = Until("[ApModeHelpPage]", 25);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ENVOY_ADDRESSES", addresses);
            }
            Assert.Contains("(video) file://", shown);
            shown = app.Do("toggle " + Item(shown, "(checkbox off)"));
            Assert.Equal("True", Setting("APModeHelp"));
            shown = app.Do("toggle " + Item(shown, "(checkbox on)"));
            Assert.Equal("False", Setting("APModeHelp"));
            app.Do("tap " + Item(shown, "(button) Close"));
        }

        [Fact]
        public void HelpShowsTheManifestsHelpAddress()
        {
            app.Open("Help");
            Assert.Contains("(web page) https://web.solarportal.example/toolkit-help/en", Until("(web page)"));
        }

        [Fact]
        public void SupportSendsACopyOfTheDatabase()
        {
            string shown = app.Open("Settings");
            shown = app.Do("tap " + Item(shown, "#SupportCell"));
            shown = app.Do("tap " + Item(shown, "Email Database"));
            Assert.Contains("open mailto:toolkit_support@company.example?subject=Installer Toolkit database&body=", shown);
            string copy = Regex.Match(shown, @"&attachment=(\S+)").Groups[1].Value;
            Assert.Equal(Path.Combine(app.DataFolder, "Documents", "Jalnevel", "Email", "JalnevelDB.db3"), copy);
            Assert.Equal(new FileInfo(Path.Combine(app.DataFolder, "Library", "JalnevelDB.db3")).Length, new FileInfo(copy).Length);
        }

        [Fact]
        public void HiddenPasswordsSwitchTheEnvironmentAndDebugActs()
        {
            string shown = app.Open("Settings");
            shown = app.Do("tap " + Item(shown, "Log Out"), "answer 0");
            shown = app.Do("tap " + Item(shown, "Log In"), "type 2 <qa2>");
            Assert.Equal("QA", Setting("CurrentEnvironment"));
            Assert.Equal("True", Setting("ShowServerControlKey"));
            if (shown.Contains("ALERT"))
                app.Do("answer 1");

            shown = app.Do("back", "menu");
            shown = app.Do("tap " + Item(shown, "Debug"));
            Assert.Contains("[DebugView]", shown);
            shown = app.Do("tap " + Item(shown, "(button) Production"));
            Assert.Equal("Production", Setting("CurrentEnvironment"));
            shown = app.Do("toggle " + ItemAfter(shown, "Use Fake Envoy"));
            Assert.Equal("True", Setting("UseFakeEnvoy"));
            shown = app.Do("toggle " + ItemAfter(shown, "Use Fake Envoy"));
            Assert.Equal("False", Setting("UseFakeEnvoy"));
            shown = app.Do("tap " + Item(shown, "Show Envoy Help Section"));
            shown = app.Do("tap " + Item(shown, "Show Help Directory Contents"));
            Assert.Contains("envoyhelp_en_1 (dir)", shown);

            // Show All Alerts shows every alert of the table, one after the other, but its end marker.
            shown = app.Do("answer 0", "tap " + Item(shown, "Show All Alerts"), "answer 1");
            var table = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "AllAlerts.xml")).Descendants("AlertID").Select(e => e.Value).Where(id => id != "ZzzzAlertTestIsDone").ToList();
            for (int i = 0; i < table.Count + 2; i++)
            {
                app.Host.Main.WaitIdle(20, 2000);
                app.Host.Screen.Print(false);
                app.Host.Screen.Execute("answer 0");
            }
            shown += app.Do();
            Assert.Empty(table.Except(Regex.Matches(shown, @"ALERT \(([^)]+)\)").Select(m => m.Groups[1].Value)));

            shown = app.Open("Settings");
            shown = app.Do("tap " + Item(shown, "Log In"), "type 2 <bogus>");
            Assert.Equal("Bogus", Setting("CurrentEnvironment"));
            app.Do("type 2 <production>");
            Assert.Equal("Production", Setting("CurrentEnvironment"));
            Assert.Equal("False", Setting("ShowServerControlKey"));
        }
    }
}
