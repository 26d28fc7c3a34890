using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// Issue 11's cloud jobs as the user types them, the ways in Jobs11Tests does not take: the
    /// system viewed in the cloud from the sync's result (24) and an Envoy swapped from its details
    /// (25), on Pine Road Farm (stage 4), given an Envoy of the test's own for the swap.
    /// </summary>
    [Collection("App")]
    public class Jobs11SwapTests
    {
        readonly AppSession app;
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 6);

        public Jobs11SwapTests(AppSession app) => this.app = app;

        static string Last(string shown) => shown.Substring(Math.Max(0, shown.LastIndexOf("==== ", StringComparison.Ordinal)));

        /// <summary>The number of the first item on the last page shown whose line holds text.</summary>
        static int Item(string screen, string text)
        {
            screen = Last(screen);
            var m = Regex.Match(screen, @"\[(\d+)\][^\n]*" + Regex.Escape(text));
            return m.Success ? int.Parse(m.Groups[1].Value) : throw new Xunit.Sdk.XunitException("not on screen: " + text + "\n" + screen);
        }

        /// <summary>A 12-digit serial of this test's own, from its tag.</summary>
        string Serial(int n) => "1220" + ((Convert.ToInt32(tag, 16) % 1000000) * 100 + n).ToString("D8");

        /// <summary>Refreshes the screen until it shows what, answering the app's update notice (Download Later).</summary>
        string WaitFor(string shown, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!Last(shown).Contains(what) && DateTime.UtcNow < end)
            {
                Thread.Sleep(300);
                shown = app.Do(Last(shown).Contains("ALERT (DownloadITK3AppBanner)") ? "answer 1" : "");
            }
            return Last(shown);
        }

        /// <summary>Pulls Pine Road Farm (stage 4) by the cloud search onto a phone with no systems: its overview.</summary>
        string OpenPineRoad()
        {
            app.Home();
            app.Host.Main.Invoke(() =>
            {
                foreach (var system in Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb())
                    JalnevelSystem.DeleteSystem(system.SystemId);
            });
            string s = app.Do("menu");
            s = WaitFor(app.Do("tap " + Item(s, "Systems")), "ALERT (NoSystems)");
            s = WaitFor(app.Do("answer 3", "toggle 2", "type 1 Pine Road"), "Pine Road Farm |");
            return WaitFor(app.Do("tap " + Item(s, "Pine Road Farm"), "tap " + Item(s, "Retrieve")), "[SystemOverview]");
        }

        /// <summary>Job 24's other way in (Jobs11Tests takes the Envoy's details): the sync's result.</summary>
        [Fact]
        public void Job24_SyncResultShowsTheSystemsCloudPageAfterTheLoginCheck()
        {
            string s = OpenPineRoad();
            s = WaitFor(app.Do("tap " + Item(s, "Sync")), "Sync complete");
            s = WaitFor(app.Do("tap " + Item(s, "View in Enlighten")), "(web page) https://");
            Assert.Contains("[EnlightenWebView]", s);
            Assert.Contains("(web page) https://web.solarportal.example/systems/2003/overview?locale=en&mobile=1&toolkit=1", s);
            s = WaitFor(app.Do("tap " + Item(s, "Done")), "[SyncFromEnlightenView]");
            app.Do("tap " + Item(s, "Done"));
        }

    }
}
