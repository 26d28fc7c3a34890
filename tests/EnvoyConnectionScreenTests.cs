using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// Connecting to an Envoy (stubs/Servers: 127.0.0.2 is found by discovery, others
    /// are typed), provisioning, the report, disconnecting, updating and swapping, as the user types them.
    /// </summary>
    [Collection("App")]
    public class EnvoyConnectionScreenTests
    {
        readonly AppSession app;

        public EnvoyConnectionScreenTests(AppSession app) => this.app = app;

        /// <summary>The last screen printed.</summary>
        static string Last(string shown)
        {
            int i = shown.LastIndexOf("==== ", StringComparison.Ordinal);
            return i < 0 ? shown : shown.Substring(i);
        }

        /// <summary>The number of the item on the screen whose line holds text.</summary>
        static string Item(string screen, string text) =>
            Regex.Match(screen, @"\[(\d+)\][^\n]*" + Regex.Escape(text)).Groups[1].Value;

        /// <summary>The app's own update notice (job 35), which may come up at any time; answered Download Later.</summary>
        const string AppUpdateAlert = "ALERT (DownloadITK3AppBanner)";

        /// <summary>Refreshes the screen until it shows what (the flows wait on the Envoy between steps).</summary>
        string WaitFor(string shown, string what, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Last(shown).Contains(what) && DateTime.UtcNow < end)
            {
                Thread.Sleep(300);
                shown = app.Do(Last(shown).Contains(AppUpdateAlert) ? "answer 1" : "");
            }
            return Last(shown);
        }

        /// <summary>
        /// Runs the command that starts a connection, then answers the prompts on the way as a
        /// user going on would (no pre-scan, no update now, delete or keep what is only on the Envoy, the
        /// first-time help) until the Envoy's page is ready or another alert stops the flow.
        /// </summary>
        string Connect(params string[] commands) => Connect(true, commands);

        /// <summary>Whether Connect takes an offered Envoy update, and whether one succeeded.</summary>
        bool updateNow, updated;

        string Connect(bool deleteOnlyOnEnvoy, params string[] commands)
        {
            string screen = Last(app.Do(commands));
            var end = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < end)
            {
                if (screen.Contains(AppUpdateAlert))
                    screen = Last(app.Do("answer 1"));
                else if (screen.Contains("ALERT (EnvoyUpdateAvailable)"))
                    screen = Last(app.Do(updateNow ? "answer 1" : "answer 0"));
                else if (screen.Contains("ALERT (UpdateSuccessful)"))
                {
                    updated = true;
                    screen = Last(app.Do("answer 0"));
                }
                else if (screen.Contains("ALERT (PreconnectScanMicrosOnly)") || screen.Contains("ALERT (EnvoyUpdateCellularCheck)"))
                    screen = Last(app.Do("answer 0"));
                else if (screen.Contains("ALERT (ProvDirectWantToDelete"))
                    screen = Last(app.Do(deleteOnlyOnEnvoy ? "answer 0" : "answer 1"));
                else if (screen.Contains("[EnvoyCountryRegionView]") && !screen.Contains("ALERT"))
                    screen = ChooseState(screen, "Illinois");
                else if (screen.Contains("[ConfigEnvoyHelpPage]") && !screen.Contains("ALERT"))
                    screen = Last(app.Do("tap " + Item(screen, "Continue")));
                else if (screen.Contains("ALERT") || screen.Contains("[EnvoyWebView]") && screen.Contains("devices provisioned"))
                    return screen;
                else
                {
                    Thread.Sleep(300);
                    screen = Last(app.Do());
                }
            }
            return screen;
        }

        /// <summary>On EnvoyCountryRegionView: the United States and one of its states chosen, then Continue.</summary>
        string ChooseState(string screen, string state)
        {
            // The pickers' buttons have no text; each follows its field.
            if (!screen.Contains("(entry Country) = United States"))
            {
                screen = Last(app.Do("tap " + (int.Parse(Item(screen, "(entry Country)")) + 1)));
                screen = Last(app.Do("tap " + Item(screen, "United States")));
            }
            int stateButton = int.Parse(Item(screen, "(entry State)")) + 1;
            screen = Last(app.Do("tap " + stateButton));
            screen = Last(app.Do("tap " + Item(screen, state)));
            return Last(app.Do("tap " + Item(screen, "Continue")));
        }

        /// <summary>Done on the Envoy's page, then Disconnect: where the app goes next.</summary>
        string Disconnect()
        {
            string screen = WaitFor(app.Do("tap 1"), "ALERT (EnvoyMobileReportAvailable)");
            return WaitFor(app.Do("answer 2"), "[", 10);
        }

        /// <summary>What the Envoy stand-in at address holds in /prov (or changes it), as the phone's network sees it.</summary>
        static string Prov(string address, HttpMethod method = null, string body = null)
        {
            using (var client = AppSession.Network())
            {
                var request = new HttpRequestMessage(method ?? HttpMethod.Get, "http://" + address + "/prov");
                if (body != null)
                    request.Content = new StringContent(body);
                return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            }
        }

        [Fact]
        public void Job16_ConnectsToTheDiscoveredEnvoyAndRefusesTypedAddressesTheGatesStop()
        {
            app.Home();
            string screen = WaitFor(app.Do("tap 1"), "122012345601");
            Assert.Contains("[ConnectToEnvoyView]", screen);

            // Typed addresses: nothing there, then an Envoy whose part number the manifest does not support.
            screen = WaitFor(app.Do("tap " + Item(screen, "(button) Connect via IP Address"), "type 1 127.0.0.9"), "ALERT");
            Assert.Contains("ALERT (GeneralEnvoyNetworkError)", screen);
            screen = Last(app.Do("answer 0"));
            screen = WaitFor(app.Do("tap " + Item(screen, "(button) Connect via IP Address"), "type 1 127.0.0.6"), "ALERT");
            Assert.Contains("ALERT (EnvoyCannotBeUsedForBackbone)", screen);
            screen = Last(app.Do("answer 0"));

            screen = Connect("tap " + Item(screen, "122012345601"));
            Assert.Contains("[EnvoyWebView]", screen);
            Assert.Contains("Envoy 122012345601", screen);
            screen = Disconnect();
            if (screen.Contains("[AssociateSystemPage]"))
                app.Do("tap " + Item(screen, "No Thanks"));
        }

        [Fact]
        public void Job17_PrescannedSerialsAreStoredUnassignedForTheEnvoyAndProvisioned()
        {
            app.Home();
            string screen = WaitFor(app.Do("tap 1"), "[ConnectToEnvoyView]");
            // 127.0.0.5's Envoy is in no system.
            screen = WaitFor(app.Do("tap " + Item(screen, "(button) Connect via IP Address"), "type 1 127.0.0.5"), "ALERT (PreconnectScanMicrosOnly)");
            screen = WaitFor(app.Do("answer 1"), "[PreconnectScanPage]");
            screen = WaitFor(app.Do("tap " + Item(screen, "(button) Scan")), "[ScanPage]");
            screen = WaitFor(app.Do("scan 121900000201", "scan 121900000202", "tap " + Item(Last(app.Do()), "(done)")), "121900000202");
            Assert.Contains("[PreconnectScanPage]", screen);

            screen = Connect("tap " + Item(screen, "Connect to Envoy"));
            Assert.Contains("2 devices provisioned", screen);
            string prov = Prov("127.0.0.5");
            Assert.Contains("121900000201", prov);
            Assert.Contains("121900000202", prov);
            var envoy = Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber("122012345604");
            Assert.Equal(2, Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(envoy.EnvoyId, true).Count);
            // Job 23's other way: the Envoy in no system is linked to an existing one found by search.
            screen = Disconnect();
            screen = WaitFor(app.Do("tap " + Item(screen, "Find a System")), "[SearchAllSystemsPage]");
            screen = WaitFor(app.Do("type " + Item(screen, "Name or reference ID") + " Oak", "tap " + Item(screen, "(button) Search")), "Oak Avenue Garage");
            screen = WaitFor(app.Do("tap " + Item(screen, "Oak Avenue Garage"), "tap " + Item(screen, "(button) Select")), "[SystemOverview]");
            Assert.Contains("Oak Avenue Garage", screen);
            Assert.Contains("122012345604", screen);
        }

        [Fact]
        public void Job18_TheDownloadedBundleUpdatesTheEnvoyThroughTheUpdatePage()
        {
            app.Home();
            // Settings > Downloads brings the Envoy software bundle (job 28).
            string screen = WaitFor(app.Do("tap 3"), "[SettingsPage]");
            WaitFor(app.Do("tap " + Item(screen, "Downloads")), "Envoy Software");
            string bundle = Path.Combine(app.DataFolder, "Library", "BundleFull", "pkg_versions.xml");
            for (int i = 0; i < 100 && !File.Exists(bundle); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(bundle));

            app.Home();
            screen = WaitFor(app.Do("tap 1"), "[ConnectToEnvoyView]");
            updateNow = true;
            // 127.0.0.3's Envoy runs D4.10.35, below the bundle's 5.0.62.
            screen = Connect("tap " + Item(screen, "(button) Connect via IP Address"), "type 1 127.0.0.3");
            updateNow = false;
            Assert.True(updated, screen);
            Assert.Contains("[EnvoyWebView]", screen);
            using (var client = AppSession.Network())
                Assert.Contains("<software>D5.0.62</software>", client.GetStringAsync("http://127.0.0.3/info").Result);
            screen = Disconnect();
            if (screen.Contains("[AssociateSystemPage]"))
                app.Do("tap " + Item(screen, "No Thanks"));

            // 127.0.0.10's D4.0.30 is in the manifest's forced range: declining the update ends the connection.
            app.Home();
            screen = WaitFor(app.Do("tap 1"), "[ConnectToEnvoyView]");
            screen = Connect("tap " + Item(screen, "(button) Connect via IP Address"), "type 1 127.0.0.10");
            Assert.Contains("ALERT (EnvoyUpdateRequired)", screen);
            screen = WaitFor(app.Do("answer 0"), "[ConnectToEnvoyView]");
            Assert.DoesNotContain("ALERT", screen);
        }

        [Fact]
        public void Job19_TheChosenCountryAndStateAreStoredForEnvoys()
        {
            app.Home();
            // The page as the connection asks for it (for an Envoy release that needs a region,
            // when the phone's systems do not all share one).
            System.Threading.Tasks.Task<bool> chosen = null;
            app.Host.Main.Invoke(() => chosen = Jalnevel.InstallerToolkit.EnvoyCountryRegionView.SelectCountryRegionAsync());
            string screen = WaitFor(app.Do(), "[EnvoyCountryRegionView]");
            ChooseState(screen, "California");
            Assert.True(chosen.Wait(5000) && chosen.Result);
            Assert.Equal("US", Jalnevel.InstallerToolkit.Configuration.Instance.GetDefaultEnvoyCountry());
            Assert.Equal("US-CA", Jalnevel.InstallerToolkit.Configuration.Instance.GetDefaultEnvoyState());
        }

        [Fact]
        public void Job20_ProvisioningMakesTheEnvoyHoldTheSystemsInvertersAndThePageShowsReady()
        {
            // A device only on the Envoy, which the system does not have.
            Prov("127.0.0.2", HttpMethod.Put, "{\"dev_types\":[{\"dev_type\":1,\"part_nums\":[{\"part_num\":\"800-00103-r05\",\"serial_nums\":[{\"sn\":\"121900000099\"}]}]}]}");
            app.Home();
            string screen = Last(app.Do("tap 2"));
            if (!screen.Contains("Maple Street Residence") && !screen.Contains("ALERT"))
                screen = Last(app.Do("tap " + Item(screen, "(pull to refresh)")));
            if (screen.Contains("Get in-progress"))
                screen = Last(app.Do("answer " + Regex.Match(screen, @"<(\d)> Get in-progress").Groups[1].Value));
            screen = WaitFor(screen, "Maple Street Residence");
            screen = WaitFor(app.Do("tap " + Item(screen, "Maple Street Residence")), "[SystemOverview]");
            // A sync first, so the array's inverters are the Envoy's.
            screen = WaitFor(app.Do("tap " + Item(screen, "(tap) Sync")), "ALERT");
            screen = WaitFor(app.Do("answer 1"), "(button) Done");
            screen = WaitFor(app.Do("tap " + Item(screen, "(button) Done")), "[SystemOverview]");

            screen = Connect("tap " + Item(screen, "(tap) Connect"));
            Assert.Contains("[EnvoyWebView]", screen);
            Assert.Contains("2 devices provisioned", screen);
            string prov = Prov("127.0.0.2");
            // The system's inverters as the phone holds them after the sync (the RMA job may have
            // replaced one).
            List<string> inverters = null;
            app.Host.Main.Invoke(() =>
            {
                var db = Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase;
                var system = db.GetSystemByEnlightenSystemId(2001);
                inverters = db.GetArraysBySystemId(system.SystemId).SelectMany(a => db.GetInvertersFromDbByArrayId(a.ArrayId)).Select(i => i.Serial_Number).ToList();
            });
            Assert.Equal(2, inverters.Count);
            foreach (string serial in inverters)
                Assert.Contains(serial, prov);
            Assert.DoesNotContain("121900000099", prov);
            screen = Disconnect();
            Assert.Contains("[SystemOverview]", screen);
            // The report kept from the connection opens from the Envoy's row (job 22).
            screen = WaitFor(app.Do("tap " + Regex.Match(screen, @"\[(\d+)\] \(tap\)[^\n]*Summary Report").Groups[1].Value), "Serial number");
            Assert.Contains("[EnvoyReportView]", screen);
            app.Do("tap " + Item(screen, "(button) Done"));
        }

        [Fact]
        public void Job22_ReportFromTheEnvoysPageWithItsPdfInTheDataFolder()
        {
            app.Home();
            string screen = WaitFor(app.Do("tap 1"), "122012345601");
            screen = Connect("tap " + Item(screen, "122012345601"));
            Assert.Contains("[EnvoyWebView]", screen);
            // The page's contextual help and grid profile preview.
            string help = WaitFor(app.Do("tap " + Item(screen, "(link) Help")), "[EnvoyHelpPage]");
            Assert.Contains("help/envoyhelp_en_1/connect.htm", help);
            app.Do("back");
            Assert.Contains("[EnvoyProfilePage]", WaitFor(app.Do("tap " + Item(screen, "(link) Grid profile")), "[EnvoyProfilePage]"));
            app.Do("back");
            screen = Last(app.Do("menu"));
            screen = WaitFor(app.Do("tap " + Item(screen, "View Report")), "Serial number");
            Assert.Contains("[EnvoyReportView]", screen);
            Assert.Contains("Serial number: 122012345601", screen);
            string pdf = Path.Combine(app.DataFolder, "Email", "Envoy_122012345601_Report.pdf");
            if (File.Exists(pdf))
                File.Delete(pdf);
            app.Do("tap " + Item(screen, "(button) email"));
            for (int i = 0; i < 50 && !(File.Exists(pdf) && new FileInfo(pdf).Length > 1000); i++)
                Thread.Sleep(100);
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            app.Do("tap " + Item(screen, "(button) Done"));
            screen = Disconnect();
            if (screen.Contains("[AssociateSystemPage]"))
                app.Do("tap " + Item(screen, "No Thanks"));
        }

        [Fact]
        public void Job23_DisconnectRecordsTheEnvoysDevicesAndLinksItToANewSystem()
        {
            // 127.0.0.4's Envoy is in no system and holds a microinverter the phone does not know.
            Prov("127.0.0.4", HttpMethod.Put, "{\"dev_types\":[{\"dev_type\":1,\"part_nums\":[{\"part_num\":\"800-00103-r05\",\"serial_nums\":[{\"sn\":\"121900000077\"}]}]}]}");
            app.Home();
            string screen = WaitFor(app.Do("tap 1"), "[ConnectToEnvoyView]");
            screen = Connect(false, "tap " + Item(screen, "(button) Connect via IP Address"), "type 1 127.0.0.4");
            Assert.Contains("[EnvoyWebView]", screen);
            screen = Disconnect();
            Assert.Contains("[AssociateSystemPage]", screen);
            screen = WaitFor(app.Do("tap " + Item(screen, "Create New System")), "[EditSystemPage]");
            screen = Last(app.Do("type " + Item(screen, "System Name") + " Elm Street Garage", "type " + Item(screen, "Number of microinverters") + " 1",
                "type " + Item(screen, "(entry Street address)") + " 1 Elm Street", "type " + Item(screen, "City") + " Springfield",
                "type " + Item(screen, "Postal code") + " 62701", "type " + Item(screen, "First name") + " Eli", "type " + Item(screen, "Last name") + " Elm",
                "type " + Item(screen, "Email") + " eli@example.com"));
            // The country last chosen for a system is offered first; this one is in the United States.
            if (!screen.Contains("(entry Country) = United States"))
            {
                screen = Last(app.Do("tap " + Item(screen, "#CountryButton")));
                screen = Last(app.Do("tap " + Item(screen, "United States")));
            }
            screen = Last(app.Do("tap " + Item(screen, "#StateProvinceButton")));
            screen = Last(app.Do("tap " + Item(screen, "Illinois")));
            screen = WaitFor(app.Do("tap " + Item(screen, "(toolbar) Save")), "Elm Street Garage");
            screen = WaitFor(app.Do("tap " + Item(screen, "Elm Street Garage")), "122012345603");
            Assert.Contains("[SystemOverview]", screen);
            var envoy = Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber("122012345603");
            Assert.NotEqual(0, envoy.SystemId);
            Assert.Contains(Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(envoy.EnvoyId), d => d.Serial_Number == "121900000077");
        }

        [Fact]
        public void Job24_ViewInEnlightenShowsTheEnvoysCloudPageAfterTheLoginCheck()
        {
            app.Home();
            string screen = Last(app.Do("tap 2"));
            if (!screen.Contains("Pine Road Farm"))
            {
                // Pine Road Farm is no longer in progress: Search Enlighten, all systems.
                if (!screen.Contains("ALERT"))
                    screen = Last(app.Do("tap " + Item(screen, "(pull to refresh)")));
                screen = WaitFor(app.Do("answer " + Regex.Match(screen, @"<(\d)> Search Enlighten").Groups[1].Value), "[SearchEnlightenSystemsPage]");
                screen = WaitFor(app.Do("toggle " + Item(screen, "#activeSystemsSwitch"), "type " + Item(screen, "Name or reference ID") + " Pine"), "Pine Road Farm");
                screen = Last(app.Do("tap " + Item(screen, "Pine Road Farm")));
                screen = Last(app.Do("tap " + Item(screen, "(button) Retrieve")));
            }
            else
                screen = Last(app.Do("tap " + Item(screen, "Pine Road Farm")));
            screen = WaitFor(screen, "122012345607");
            screen = WaitFor(app.Do("tap " + Item(screen, "122012345607")), "[EnvoyDetailsPage]");
            screen = WaitFor(app.Do("tap " + Item(screen, "View in Enlighten")), "(web page) https://");
            Assert.Contains("[EnlightenWebView]", screen);
            Assert.Contains("https://web.solarportal.example/systems/2003/envoys/3003", screen);
            app.Do("tap " + Item(screen, "(toolbar) Done"));
        }

        /// <summary>The Swap Envoys menu with an old and a new serial, confirmed: the status page.</summary>
        string Swap(string oldSerial, string newSerial)
        {
            app.Home();
            string screen = Last(app.Do("menu"));
            screen = WaitFor(app.Do("tap " + Item(screen, "Replace Envoy")), "[EnvoySwapPage]");
            screen = WaitFor(app.Do("type " + Item(screen, "Old Envoy") + " " + oldSerial, "type " + Item(screen, "New Envoy") + " " + newSerial,
                "tap " + Item(screen, "(button) Replace Envoy")), "ALERT (ReplaceEnvoyFinalWarning)");
            screen = WaitFor(app.Do("answer 1"), "[EnvoySwapStatusPage]");
            screen = WaitFor(screen, "(button)");
            app.Do("tap " + Item(screen, "(button)"));
            return screen;
        }

        [Fact]
        public void Job25_SwapsAnEnvoyOnTheCloudAndExplainsAnUnknownOldSerial()
        {
            string screen = Swap("122012345602", "122012345698");
            Assert.Contains("Envoy replacement started", screen);
            Assert.Contains("2 microinverters and 1 AC Battery", screen);
            // And back, so Oak Avenue Garage keeps its Envoy for the other tests.
            Assert.Contains("Envoy replacement started", Swap("122012345698", "122012345602"));
            screen = Swap("122099999999", "122012345697");
            Assert.Contains("Envoy replacement failed", screen);
            Assert.Contains("122099999999 was not found", screen);
        }
    }
}
