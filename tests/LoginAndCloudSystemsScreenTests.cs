using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Xunit;

using static InstallerToolkit.Tests.AppSession;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// Jobs as a user types them: log in and out, the systems list and its pulls, the
    /// cloud search, the system's pages, and the app update prompts.
    /// </summary>
    [Collection("App")]
    public class LoginAndCloudSystemsScreenTests
    {
        readonly AppSession app;
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 6);

        public LoginAndCloudSystemsScreenTests(AppSession app) => this.app = app;

        /// <summary>A change made on the cloud by the installer's company, through the servers' proxy.</summary>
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

        /// <summary>Starts from a phone with no systems stored, so the list offers its NoSystems sheet.</summary>
        void ClearLocalSystems()
        {
            app.Host.Main.Invoke(() =>
            {
                foreach (var system in Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb())
                    JalnevelSystem.DeleteSystem(system.SystemId);
            });
        }

        string OpenSystems()
        {
            string menu = app.Do("menu");
            return app.Do("tap " + Item(menu, "Systems"));
        }

        string OpenSettings()
        {
            string menu = app.Do("menu");
            return app.Do("tap " + Item(menu, "Settings"));
        }

        [Fact]
        public void Job1_LogOutThenLogInChecksPasswordAndRole()
        {
            app.Home();
            string s = OpenSettings();
            s = app.Do("tap " + Item(s, "Log Out"));
            Assert.Contains("ALERT (LogOut?)", s);
            s = app.Do("answer 0");
            Assert.Contains("Not logged in", s);
            s = app.Do("tap " + Item(s, "(button) Log In"));
            Assert.Contains("[LoginView]", s);

            s = app.Do("tap " + Item(s, "(tap) Log In"), "answer 0", "type 1 installer@example.com", "type 2 wrong-password");
            Assert.Contains("ALERT (UserNameAndPasswordRequired)", s);
            Assert.Contains("ALERT (InvalidUserNameOrPassword)", s);
            Assert.Contains("ALERT (UnAuthorized)", app.Do("answer 0", "type 1 homeowner@example.com", "type 2 owner-test-1"));
            Assert.False(Configuration.Instance.isLoggedIn());

            Assert.Contains("[LandingView]", Last(app.Do("answer 0", "type 1 installer@example.com", "type 2 install-test-1")));
            Assert.Equal("installer@example.com", Configuration.Instance.GetLoginUserName());
            Assert.Equal("501", Configuration.Instance.getCompanyId());
            Assert.Equal("US", Configuration.Instance.getCompanyCountry());
        }

        [Fact]
        public void Job2_LogOutForgotPasswordWorkOffline()
        {
            app.Home();
            string s = OpenSettings();
            app.Do("tap " + Item(s, "Log Out"), "answer 0");
            Assert.Null(Configuration.Instance.GetLoginUserName());
            s = app.Do("tap " + Item(app.Do(), "(button) Log In"));
            Assert.Contains("open http://support.example/forgot_password?locale=en", app.Do("tap " + Item(s, "Forgot Password")));
            Assert.Contains("[LandingView]", app.Do("tap " + Item(s, "Work Offline")));
            Assert.Contains("Not logged in", OpenSettings());

            s = app.Do("tap " + Item(app.Do(), "(button) Log In"));
            Assert.Contains("[LandingView]", app.Do("type 1 installer@example.com", "type 2 install-test-1"));
        }

        [Fact]
        public void Job4_PullInProgressRefreshAndServerDelete()
        {
            app.Home();
            ClearLocalSystems();
            string s = OpenSystems();
            Assert.Contains("ALERT (NoSystems)", s);
            s = app.Do("answer 2");
            Assert.Contains("12 Maple Street", s);
            Assert.Contains("40 Oak Avenue", s);
            Assert.DoesNotContain("7 Pine Road", s);

            string name = "Oak Avenue " + tag;
            Cloud("PUT", "/api/v2/activations/2002", "system={\"system_name\":\"" + name + "\"}");
            s = app.Do("tap " + Item(s, "(pull to refresh)"), "answer 1");
            Assert.Contains(name + " | 40 Oak Avenue", s);
            Cloud("PUT", "/api/v2/activations/2002", "system={\"system_name\":\"Oak Avenue Garage\"}");

            // A system the phone holds and the cloud no longer has goes at the next pull.
            app.Host.Main.Invoke(() =>
            {
                var gone = new JalnevelSystem();
                gone.InitJalnevelSystem();
                gone.SystemName = "Gone " + tag;
                gone.EnlightenSystemId = 2999;
                Configuration.Instance.JalnevelDatabase.AddSystemToDb(gone);
            });
            app.Home();
            s = OpenSystems();
            Assert.Contains("ALERT (NotFoundSingular)", s);
            Assert.Contains("Gone " + tag, s);
            Assert.DoesNotContain("Gone " + tag, Last(app.Do("answer 0")));
        }

        [Fact]
        public void Job5_SearchCloudAndRetrieve()
        {
            foreach (var part in new[] { "A", "B" })
                Cloud("POST", "/api/v2/activations", "system={\"system_name\":\"Birch " + tag + " " + part + "\",\"reference\":\"R" + tag + part
                    + "\",\"address\":{\"street1\":\"1 Birch Lane\",\"city\":\"Springfield\",\"state\":\"IL\",\"postal_code\":\"62701\",\"country\":\"US\"}}");
            // The third is in a country with NSRs, so its overview lists its relay.
            var german = JsonDocument.Parse(Cloud("POST", "/api/v2/activations", "system={\"system_name\":\"Birch " + tag + " C\",\"reference\":\"R" + tag
                + "C\",\"address\":{\"street1\":\"Birkenweg 1\",\"city\":\"Berlin\",\"state\":\"BE\",\"postal_code\":\"10115\",\"country\":\"DE\"}}"));
            string relay = "1223" + (Convert.ToInt32(tag, 16) % 100000000).ToString("D8");
            Cloud("PUT", "/api/v3/systems/" + german.RootElement.GetProperty("system_id") + "/nsrs/" + relay + "?skip_in_use=true", "{\"serial_num\":\"" + relay + "\"}");
            app.Home();
            ClearLocalSystems();
            string s = OpenSystems();
            s = app.Do("answer 3", "type 1 Birch " + tag);
            Assert.Contains("3 systems found", s);
            s = app.Do("tap " + Item(s, "Birch " + tag + " A"), "tap " + Item(s, "Birch " + tag + " B"), "tap " + Item(s, "Retrieve"));
            Assert.Contains("[SystemsList]", s);
            Assert.Contains("Birch " + tag + " A |", s);
            Assert.Contains("Birch " + tag + " B |", s);
            Assert.DoesNotContain("Birch " + tag + " C |", Last(s));

            s = app.Do("tap " + Item(s, "(pull to refresh)"), "answer 2", "type 1 R" + tag + "C");
            Assert.Contains("1 system found", s);
            s = app.Do("tap " + Item(s, "Birch " + tag + " C"), "tap " + Item(s, "Retrieve"));
            Assert.Contains("Birch " + tag + " C [SystemOverview]", s);
            Assert.Contains("[" + (Item(s, "(tap) Relays") + 1) + "] " + relay, s);
        }

        [Fact]
        public void Job9_SystemOverviewMoreInfoAndNewerData()
        {
            app.Home();
            ClearLocalSystems();
            OpenSystems();
            string list = app.Do("answer 2");
            string s = app.Do("tap " + Item(list, "12 Maple Street"));
            Assert.Contains("[SystemOverview]", s);
            Assert.Contains("122012345601", s);
            Assert.Contains("South roof | 2 modules", s);
            Assert.Contains("AC Batteries", s);
            Assert.DoesNotContain("ALERT", s);

            string info = app.Do("tap " + (Item(s, "(tap) Envoys") - 1));
            Assert.Contains("[SystemMoreInfoView]", info);
            Assert.Contains("homeowner@example.com", info);

            // The cloud keeps seconds: the change must come after the sync the page just made.
            Thread.Sleep(1100);
            Cloud("PUT", "/api/v2/activations/2001", "system={\"pv_model\":\"PV " + tag + "\"}");
            list = app.Do("back", "back");
            s = app.Do("tap " + Item(list, "12 Maple Street"));
            Assert.Contains("ALERT (NewerDataInEnlightenSyncNeeded)", s);
            // Answered, the prompt syncs the system (syncing anyway if the scanned count is short).
            s = app.Do("answer 0");
            if (s.Contains("ALERT (ExpectedCount"))
                s = app.Do("answer 1");
            Assert.Contains("[SyncFromEnlightenView]", s);
            Assert.Contains("[SystemOverview]", app.Do("tap " + Item(s, "Done")));
        }

        /// <summary>
        /// The update prompts come at start-up, so this runs the app as ./start does, in its own
        /// servers and host processes: a newer version in the manifest is announced once, and with
        /// the app's version disabled the app asks for the update again after each answer.
        /// </summary>
        [Fact]
        public void Job35_UpdateAvailableOnceThenUpdateRequired()
        {
            string root = Path.Combine(Path.GetTempPath(), "toolkit-job35-" + tag);
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var repo = bin;
            while (!File.Exists(Path.Combine(repo.FullName, "InstallerToolkit.slnx")))
                repo = repo.Parent;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var servers = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(repo.FullName, "stubs", "Servers", "bin", bin.Parent.Name, bin.Name, "Servers.dll")}\" --port {port} --data \"{root}/servers\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            try
            {
                // Each start of the app fetches the manifest once; its answer decides the prompt.
                int manifestFetches = 0;
                var ready = new ManualResetEventSlim();
                servers.OutputDataReceived += (o, e) =>
                {
                    if (e.Data != null && e.Data.StartsWith("ca "))
                        ready.Set();
                    if (e.Data != null && e.Data.Contains("app_versions.json"))
                        Interlocked.Increment(ref manifestFetches);
                };
                servers.BeginOutputReadLine();
                ready.Wait(30000);
                string manifestDir = Path.Combine(root, "servers", "buckets", "mobile-versions.solarportal.example");
                Directory.CreateDirectory(manifestDir);
                string manifest = File.ReadAllText(Path.Combine(repo.FullName, "stubs", "Servers", "buckets", "mobile-versions.solarportal.example", "app_versions.json"))
                    .Replace("\"latestVersion\": \"1.0.0\"", "\"latestVersion\": \"1.1.0\"");
                File.WriteAllText(Path.Combine(manifestDir, "app_versions.json"), manifest);

                string RunHost(params string[] commands)
                {
                    int fetchesBefore = manifestFetches;
                    var host = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(bin.FullName, "Host.dll")}\" \"{root}/host\"")
                    {
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        Environment = { ["SERVERS_PROXY"] = "http://127.0.0.1:" + port, ["SERVERS_CA"] = Path.Combine(root, "servers", "ca.pem") },
                    });
                    var shown = new StringBuilder();
                    host.OutputDataReceived += (o, e) => { lock (shown) shown.AppendLine(e.Data); };
                    host.BeginOutputReadLine();
                    for (int i = 0; i < 200 && manifestFetches == fetchesBefore; i++)
                        Thread.Sleep(50);
                    foreach (var command in commands.Append("quit"))
                    {
                        Thread.Sleep(1000);
                        host.StandardInput.WriteLine(command);
                    }
                    if (!host.WaitForExit(10000))
                        host.Kill();
                    lock (shown)
                        return shown.ToString();
                }

                Assert.Contains("ALERT (UpdateAvailableMsgAndroid)", RunHost("answer 1"));
                Assert.DoesNotContain("ALERT (UpdateAvailableMsgAndroid)", RunHost());

                File.WriteAllText(Path.Combine(manifestDir, "app_versions.json"), manifest.Replace("\"disabledVersions\": []", "\"disabledVersions\": [\"1.0.0\"]"));
                string disabled = RunHost("answer 0");
                Assert.Contains("ALERT (UpdateRequired)", disabled);
                Assert.Contains("ALERT (UpdateRequired)", disabled.Substring(disabled.IndexOf("open app store page")));
            }
            finally
            {
                servers.Kill(true);
                Directory.Delete(root, true);
            }
        }
    }
}
