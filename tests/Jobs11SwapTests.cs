using System;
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
    /// Issue 11's cloud jobs as the user types them: the Envoy or system viewed in the cloud (24)
    /// and an Envoy swapped (25). Pine Road Farm (stage 4) is given an Envoy of the test's own.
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
        string Serial(string prefix, int n) => prefix + ((Convert.ToInt32(tag, 16) % 1000000) * 100 + n).ToString("D8");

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

        /// <summary>Gives Pine Road Farm the Envoy serial (none when null) on the cloud.</summary>
        static void PineRoadEnvoy(string serial) =>
            Cloud("PUT", "/api/v2/activations/2003", "system={\"envoy_serial_numbers\":[" + (serial == null ? "" : "\"" + serial + "\"") + "]}");

        /// <summary>Pulls Pine Road Farm by the cloud search onto a phone with no systems and opens its Envoy's details.</summary>
        string OpenPineRoadEnvoy(string serial)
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
            s = WaitFor(app.Do("tap " + Item(s, "Pine Road Farm"), "tap " + Item(s, "Retrieve")), "[SystemOverview]");
            return WaitFor(app.Do("tap " + Item(s, serial)), "[EnvoyDetailsPage]");
        }

        [Fact]
        public void Job24_ViewInEnlightenShowsTheEnvoysAndSystemsPagesAfterTheLoginCheck()
        {
            string serial = Serial("1220", 1);
            PineRoadEnvoy(serial);
            string s = OpenPineRoadEnvoy(serial);
            s = WaitFor(app.Do("tap " + Item(s, "View in Enlighten")), "(web page) https://");
            Assert.Contains("[EnlightenWebView]", s);
            Assert.Matches(@"\(web page\) https://web\.solarportal\.example/systems/2003/envoys/\d+\?locale=en&mobile=1&toolkit=1", s);

            // The sync's result offers the system's page.
            s = WaitFor(app.Do("tap " + Item(s, "Done"), "back"), "[SystemOverview]");
            s = WaitFor(app.Do("tap " + Item(s, "Sync")), "Sync complete");
            s = WaitFor(app.Do("tap " + Item(s, "View in Enlighten")), "(web page) https://");
            Assert.Contains("(web page) https://web.solarportal.example/systems/2003/overview?locale=en&mobile=1&toolkit=1", s);
            s = WaitFor(app.Do("tap " + Item(s, "Done")), "[SyncFromEnlightenView]");
            app.Do("tap " + Item(s, "Done"));
            PineRoadEnvoy(null);
        }

        [Fact]
        public void Job25_SwapEnvoysFromTheMenuAndFromTheEnvoysDetails()
        {
            // An in-progress system whose Envoy has two microinverters.
            string old = Serial("1220", 2), replacement = Serial("1220", 3);
            var created = JsonDocument.Parse(Cloud("POST", "/api/v2/activations", "system={\"system_name\":\"Swap " + tag + "\",\"envoy_serial_numbers\":[\"" + old + "\"]}"));
            int sid = created.RootElement.GetProperty("system_id").GetInt32();
            var envoy = JsonDocument.Parse(Cloud("GET", "/api/v2/systems/" + sid + "/envoys")).RootElement.GetProperty("envoys")[0].GetProperty("envoy_id");
            Cloud("PUT", "/api/v2/systems/" + sid + "/envoys/" + envoy + "/verified_inverters", "[\"" + Serial("1219", 1) + "\",\"" + Serial("1219", 2) + "\"]");

            app.Home();
            string s = app.Do("menu");
            s = WaitFor(app.Do("tap " + Item(s, "Replace Envoy")), "[EnvoySwapPage]");
            s = WaitFor(app.Do("type 1 122099999999", "type 3 " + replacement, "tap " + Item(s, "(button) Replace Envoy")), "ALERT (ReplaceEnvoyFinalWarning)");
            s = WaitFor(app.Do("answer 1"), "[EnvoySwapStatusPage]");
            s = WaitFor(s, "(button) OK");
            Assert.Contains("The old Envoy 122099999999 was not found", s);

            s = WaitFor(app.Do("tap " + Item(s, "OK"), "type 1 " + old), "[EnvoySwapPage]");
            s = WaitFor(app.Do("tap " + Item(s, "(button) Replace Envoy")), "ALERT (ReplaceEnvoyFinalWarning)");
            s = WaitFor(app.Do("answer 1"), "(button) Done");
            Assert.Contains("Envoy replacement started", s);
            Assert.Contains("take over 2 microinverters", s);
            Assert.Contains("[LandingView]", Last(app.Do("tap " + Item(s, "Done"))));
            Assert.Contains(replacement, Cloud("GET", "/api/v2/systems/" + sid + "/envoys"));

            // From the Envoy's details the old serial is given and cannot be typed over.
            string fixedOld = Serial("1220", 4), fixedNew = Serial("1220", 5);
            PineRoadEnvoy(fixedOld);
            s = OpenPineRoadEnvoy(fixedOld);
            s = WaitFor(app.Do("tap " + Item(s, "(button) Replace Envoy")), "[EnvoySwapPage]");
            Assert.DoesNotContain("(entry Old Envoy)", s);
            Assert.Contains("\n" + fixedOld, s);
            s = WaitFor(app.Do("type 1 " + fixedNew, "tap " + Item(s, "(button) Replace Envoy")), "ALERT (ReplaceEnvoyFinalWarning)");
            s = WaitFor(app.Do("answer 1"), "(button) Done");
            s = WaitFor(app.Do("tap " + Item(s, "Done")), "[SystemOverview]");
            Assert.Contains("] " + fixedNew, WaitFor(s, fixedNew));
            PineRoadEnvoy(null);
        }
    }
}
