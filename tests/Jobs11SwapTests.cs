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

        /// <summary>A call on the cloud as the seeded installer, through the servers' proxy.</summary>
        static string Cloud(string method, string path, string body = null)
        {
            using (var http = new HttpClient())
            {
                var login = http.PostAsync("https://api.solarportal.example/oauth/token", new StringContent(
                    "grant_type=password&username=installer%40example.com&password=install-test-1", Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
                var token = JsonDocument.Parse(login.Content.ReadAsStringAsync().Result).RootElement.GetProperty("access_token").GetString();
                var request = new HttpRequestMessage(new HttpMethod(method), "https://api.solarportal.example" + path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
                return http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>Pine Road Farm's Envoys on the cloud (set to serials when given).</summary>
        static string[] PineRoadEnvoys(params string[] serials)
        {
            if (serials.Length > 0)
                Cloud("PUT", "/api/v2/activations/2003", "system={\"envoy_serial_numbers\":[\"" + string.Join("\",\"", serials) + "\"]}");
            var envoys = JsonDocument.Parse(Cloud("GET", "/api/v2/systems/2003/envoys")).RootElement.GetProperty("envoys");
            return envoys.EnumerateArray().Select(e => e.GetProperty("serial_number").GetString()).ToArray();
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

        /// <summary>Job 25 from the Envoy's details (Jobs11Tests takes the menu): the old serial is given, not typed.</summary>
        [Fact]
        public void Job25_SwapFromTheEnvoysDetailsKeepsItsSerialAsTheOld()
        {
            string old = Serial(1), replacement = Serial(2);
            var before = PineRoadEnvoys();
            PineRoadEnvoys(before.Append(old).ToArray());
            string s = OpenPineRoad();
            s = WaitFor(app.Do("tap " + Item(s, old)), "[EnvoyDetailsPage]");
            s = WaitFor(app.Do("tap " + Item(s, "(button) Replace Envoy")), "[EnvoySwapPage]");
            Assert.DoesNotContain("(entry Old Envoy)", s);
            Assert.Contains("\n" + old, s);
            s = WaitFor(app.Do("type " + Item(s, "(entry New Envoy)") + " " + replacement, "tap " + Item(s, "(button) Replace Envoy")), "ALERT (ReplaceEnvoyFinalWarning)");
            s = WaitFor(app.Do("answer 1"), "(button) Done");
            Assert.Contains("Envoy replacement started", s);
            s = WaitFor(app.Do("tap " + Item(s, "Done")), "[SystemOverview]");
            Assert.Contains("] " + replacement, WaitFor(s, replacement));
            Assert.Contains(replacement, PineRoadEnvoys());
            PineRoadEnvoys(before);
        }
    }
}
