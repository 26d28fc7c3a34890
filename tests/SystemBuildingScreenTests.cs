using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CocosSharp;
using Jalnevel.InstallerToolkit.CocosSharp;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// Jobs as a user types them: Envoys, arrays, scanning, AC batteries, NSRs, sync, RMA and the
    /// service menu, and the combined Envoy reset (job 21), each on a system of its own made
    /// through Systems "+".
    /// </summary>
    [Collection("App")]
    public class SystemBuildingScreenTests
    {
        readonly AppSession app;

        public SystemBuildingScreenTests(AppSession app) => this.app = app;

        /// <summary>The screen on show: the last page printed, with its alert.</summary>
        static string Last(string shown) => shown.Substring(System.Math.Max(0, shown.LastIndexOf("==== ")));

        string shown = "";

        /// <summary>
        /// Types the commands; what they showed is kept, its last screen is read by Item. The
        /// newer-version notice (the servers' manifest names a later version) can come up on any
        /// page; it is put off.
        /// </summary>
        string Do(params string[] commands)
        {
            shown = app.Do(commands);
            if (Last(shown).Contains("ALERT (DownloadITK3AppBanner)"))
                shown = app.Do("answer 1");
            return shown;
        }

        int Item(string text)
        {
            var match = Regex.Match(Last(shown), @"\[(\d+)\][^\n]*" + Regex.Escape(text));
            Assert.True(match.Success, text + " is not on the screen:\n" + Last(shown));
            return int.Parse(match.Groups[1].Value);
        }

        string Tap(string text) => Do("tap " + Item(text));

        /// <summary>Types into the fields of the screen on show, field and text in turn.</summary>
        string Type(params string[] fieldsAndTexts)
        {
            var commands = new string[fieldsAndTexts.Length / 2];
            for (int i = 0; i < commands.Length; i++)
                commands[i] = "type " + Item(fieldsAndTexts[2 * i]) + " " + fieldsAndTexts[2 * i + 1];
            return Do(commands);
        }

        /// <summary>Waits for what the app shows when its background work is done.</summary>
        string WaitFor(string text)
        {
            for (int i = 0; i < 40 && !Last(shown).Contains(text); i++)
            {
                Thread.Sleep(250);
                Do();
            }
            Assert.Contains(text, Last(shown));
            return Last(shown);
        }

        /// <summary>Back until the page named is on show.</summary>
        string BackTo(string page)
        {
            for (int i = 0; i < 4 && !Last(shown).Contains(page); i++)
                Do("back");
            return WaitFor(page);
        }

        /// <summary>A new German system (no state to pick; NSRs offered) opened in SystemOverview.</summary>
        string NewSystem(string name, int microinverters, int batteries = 0)
        {
            app.Home();
            Do("menu");
            Tap("Systems");
            if (Last(shown).Contains("(NoSystems)"))
                Do("answer 1");
            else
                Tap("Plus_button");
            Tap("#CountryButton");
            Tap("Germany");
            Type("(entry System Name", name, "(entry Number of microinverters", microinverters.ToString(),
                "(entry AC Batteries", batteries.ToString(), "(entry Street address", "Hauptstr 1", "(entry City", "Berlin",
                "(entry Postal code", "10115", "(entry First name", "Hans", "(entry Last name", "Owner",
                "(entry Email", "hans@example.com", "(entry Phone", "030123456");
            Tap("(toolbar) Save");
            Tap(name);
            return WaitFor("[SystemOverview]");
        }

        string AddEnvoy(string serial)
        {
            Tap("(tap) Envoys");
            Tap("Add New Envoy");
            return Type("(entry Serial Number", serial);
        }

        /// <summary>An array on the system's one Envoy, rows × columns from the picker.</summary>
        void AddArray(string name, int rows, int columns)
        {
            Tap("(tap) Arrays");
            Type("(entry Array name", name);
            Tap("(tap) Envoy");
            Do("tap 2");
            Tap("Rows | Columns");
            Type("(number Rows", rows.ToString(), "(number Columns", columns.ToString());
            Tap("(button) Done");
            Tap("(toolbar) Save");
        }

        /// <summary>Opens a cell of the grid in NodeView, choosing the camera the first time.</summary>
        string OpenCell(string cell)
        {
            Tap("(cell " + cell + ")");
            if (Last(shown).Contains("(SelectScanningDevice)"))
                Do("answer 2");
            return Last(shown);
        }

        void DeleteSystem(string name)
        {
            app.Home();
            Do("menu");
            Tap("Systems");
            var match = Regex.Match(Last(shown), Regex.Escape(name) + @"[^\n]*\n\s*\[(\d+)\] \(swipe\) Delete");
            Assert.True(match.Success, name + " is not in the list:\n" + Last(shown));
            Do("tap " + match.Groups[1].Value, "answer 0");
        }

        /// <summary>
        /// Systems' "Get in-progress" (pull to refresh only updates the systems already here): it
        /// is offered once the list is empty, so the local systems are deleted first.
        /// </summary>
        void PullInProgressSystems()
        {
            app.Home();
            Do("menu");
            Tap("Systems");
            for (int i = 0; i < 20 && !Last(shown).Contains("(NoSystems)"); i++)
                Do("tap " + Item("(swipe) Delete"), "answer 0");
            Do("answer 2");
        }

        /// <summary>The seeded systems hold the discovered Envoy, which Job10 adds to a system of its own.</summary>
        void DeletePulledSeedSystems()
        {
            DeleteSystem("Maple Street Residence");
            DeleteSystem("Oak Avenue Garage");
        }

        [Fact]
        public void Job10_EnvoyFromDiscoveryAndByTypedSerial()
        {
            NewSystem("J10 Envoys", 2);
            Tap("(tap) Envoys");
            WaitFor("122012345601");
            Tap("122012345601");
            Assert.Matches(@"\[SystemOverview\][\s\S]*Envoys\n\s*\[\d+\] 122012345601", Last(shown));
            Tap("(tap) Envoys");
            Tap("Add New Envoy");
            Type("(entry Serial Number", "12345");
            Assert.Contains("ALERT (InvalidSerialNumber)", Last(shown));
            Do("answer 0");
            Type("(entry Serial Number", "122012345610");
            Assert.Matches(@"\[SystemOverview\][\s\S]*\] 122012345610", Last(shown));
            DeleteSystem("J10 Envoys");
        }

        [Fact]
        public void Job11_AddArrayThenEditIt()
        {
            NewSystem("J11 Arrays", 6);
            AddEnvoy("122012345611");
            Tap("(tap) Arrays");
            Type("(entry Array name", "Roof A");
            Tap("(tap) Envoy");
            Tap("122012345611");
            Tap("Rows | Columns");
            Type("(number Rows", "2", "(number Columns", "3");
            Tap("(button) Done");
            Tap("(tap) Orientation");
            Tap("Portrait");
            Do("answer 2", "back");
            Tap("Tilt | Azimuth");
            Type("(number Tilt", "20", "(number Azimuth", "170");
            Tap("(button) Done");
            Assert.Contains("Rows | Columns | 2 | 3", Last(shown));
            Assert.Contains("Orientation | Landscape", Last(shown));
            Assert.Contains("Tilt | Azimuth | 20 | ° | 170 | °", Last(shown));
            Tap("(toolbar) Save");
            Assert.Contains("Roof A | 6 modules", Last(shown));
            Tap("Roof A");
            Tap("(toolbar) Edit");
            Type("(entry Array name", "Roof B");
            Tap("(toolbar) Save");
            Assert.Contains("< Roof B [ArrayGridView]", Last(shown));
            Assert.Contains("(cell 1,2)", Last(shown));
            DeleteSystem("J11 Arrays");
        }

        [Fact]
        public void Job12_ScanMicroinvertersIntoTheGrid()
        {
            NewSystem("J12 Scans", 3);
            AddEnvoy("122012345612");
            AddArray("Roof", 1, 3);
            Tap("Roof");
            OpenCell("0,0");
            Tap("Tap to scan");
            Do("scan 121200000001");
            // The first module picture after the centre one is the neighbour to the right.
            Tap("(tap image) portrait_module_unselected.png");
            Assert.Contains("Row 1, Module 2 [NodeView]", Last(shown));
            Tap("Tap to scan");
            Do("scan 121200000002");
            Tap("(tap image) portrait_module_unselected.png");
            Tap("Tap to scan");
            Do("scan 121200000001", "scan 12AB");
            Assert.Contains("bad: Duplicate: 121200000001", Last(shown));
            Assert.Contains("bad: Invalid scan", Last(shown));
            Tap("(done)");
            Tap("(long press)");
            Type("(entry Serial number", "121200000003");
            Assert.Contains("(button) 121200000003", Last(shown));
            // Deleting the microinverter only puts it on the unassigned list; the picker places it again.
            Tap("(tap image) delete_symbol");
            Do("answer 1");
            Tap("add_micro_list3");
            Tap("121200000003");
            Assert.Contains("(button) 121200000003", Last(shown));
            Tap("(tap image) delete_symbol");
            Do("answer 2");
            BackTo("[ArrayGridView]");
            Assert.Contains("Modules: 2", Last(shown));
            Assert.Contains("(cell 0,0) 121200000001", Last(shown));
            Assert.Contains("(cell 0,1) 121200000002", Last(shown));
            DeleteSystem("J12 Scans");
        }

        /// <summary>
        /// Debug's "Use New Array View" switch flipped: Debug is in the menu once the QA password
        /// is typed at login; Production is picked again there.
        /// </summary>
        void ToggleNewArrayView()
        {
            app.Home();
            Do("menu");
            if (!Last(shown).Contains("Debug"))
            {
                Tap("Settings");
                Tap("Log Out");
                Do("answer 0");
                Tap("Log In");
                Do("type 2 <qa2>");
                if (Last(shown).Contains("ALERT"))
                    Do("answer 1");
                Do("back", "menu");
            }
            Tap("Debug");
            Tap("(button) Production");
            Do("toggle " + Regex.Match(Last(shown), @"Use New Array View\n\s*\[(\d+)\]").Groups[1].Value);
        }

        [Fact]
        public void Job12_NewArrayViewScansAModuleAndSavesAnAddedOne()
        {
            ToggleNewArrayView();
            try
            {
                NewSystem("J12 Cocos", 2);
                AddEnvoy("122012345622");
                AddArray("Roof", 1, 2);
                Tap("Roof | 2 modules");
                WaitFor("[CocosPanelArrayPage]");
                Tap("(button) Scan");
                if (Last(shown).Contains("(SelectScanningDevice)"))
                    Do("answer 2");
                if (Last(shown).Contains("#manualDeviceEntry"))
                    Tap("(button) Manual");
                Do("scan 121200000021");
                Assert.Contains("ok: Scanned: 121200000021", Last(shown));
                Assert.Contains("Scanned: 1", Last(shown));
                Do("back");
                Tap("Roof | 2 modules");
                Tap("(button) Add");
                Tap("(button) Save");
                Do("back");
                WaitFor("Roof | 3 modules");
                Tap("Roof | 3 modules");
                Assert.Contains("Scanned: 1", WaitFor("[CocosPanelArrayPage]"));
            }
            finally
            {
                // The switch back off (picking Production logs out), and the QA controls hidden again by the production password,
                // which changes nothing while the environment is already Production: the QA password goes first.
                ToggleNewArrayView();
                Do("menu");
                Tap("Settings");
                Tap("Log In");
                Do("type 2 <qa2>");
                if (Last(shown).Contains("ALERT"))
                    Do("answer 1");
                Do("type 2 <production>");
                DeleteSystem("J12 Cocos");
            }
        }

        [Fact]
        public void Job12_NewArrayViewLetsGoOfACancelledTouchAndCentresAPoint()
        {
            var layer = new ZoomLayer();
            new CCScene(new CCGameView { DesignResolution = new CCSizeI(400, 600) }).AddLayer(layer);
            var touches = layer.TouchListeners[0];
            void Send(Action<List<CCTouch>, CCEvent> handler, float x) => handler(new List<CCTouch> { new CCTouch(0, new CCPoint(x, 10)) }, new CCEvent());
            // A touch the system cancels is let go of, so the next finger pans the view.
            Send(touches.OnTouchesBegan, 10);
            Send(touches.OnTouchesCancelled, 10);
            Send(touches.OnTouchesBegan, 10);
            Send(touches.OnTouchesMoved, 20);
            Send(touches.OnTouchesMoved, 30);
            Assert.Equal(10, layer.PositionX);
            // The velocity of a move a second after the last is over the whole time between them.
            Thread.Sleep(1100);
            Send(touches.OnTouchesMoved, 40);
            Assert.InRange(layer.velocity.X, 0.005f, 0.01f);
            // moveTo puts the point at the centre wherever the view was.
            layer.moveTo(new CCPoint(50, 50));
            Assert.Equal(200, layer.convertToScreenSpace(new CCPoint(50, 50)).X);
            Assert.Equal(300, layer.convertToScreenSpace(new CCPoint(50, 50)).Y);
        }

        [Fact]
        public void Job13_BatteriesScannedAndOneDeleted()
        {
            NewSystem("J13 Batteries", 1, 2);
            Tap("AC Batteries | 2 batteries");
            Tap("(button) Scan");
            Do("scan 121800000131", "scan 121800000132");
            Assert.Contains("2 of 2 AC Batteries scanned", Last(shown));
            Do("tap " + (Item("121800000131") + 1), "answer 1");
            Assert.Contains("121800000132", Last(shown));
            Assert.DoesNotContain("121800000131", Last(shown));
            DeleteSystem("J13 Batteries");
        }

        [Fact]
        public void Job14_NsrsScannedTypedAssignedAndRemoved()
        {
            NewSystem("J14 Relays", 1);
            AddEnvoy("122012345614");
            Tap("(tap) Relays");
            Do("scan 122300000141");
            // The scan page closes once the scan is shown, which can take longer than the screen's settling.
            WaitFor("[SystemOverview]");
            Tap("(tap) Relays");
            Tap("keyboard_icon.png");
            Type("(entry Serial number", "122300000142");
            Assert.Matches(@"Relays\n\s*\[\d+\] 122300000141[\s\S]*\] 122300000142", Last(shown));
            Tap("122300000141");
            Tap("(tap) Envoy");
            Tap("122012345614");
            Tap("(toolbar) Save");
            Tap("122300000141");
            Assert.Contains("Envoy | 122012345614", Last(shown));
            Do("back");
            Do("tap " + (Item("122300000142") + 1));
            Assert.DoesNotContain("122300000142", Last(shown));
            DeleteSystem("J14 Relays");
        }

        [Fact]
        public void Job15_SyncReachesTheCloudComesBackAndARefusalIsShown()
        {
            NewSystem("J15 Synced", 2);
            AddEnvoy("122012345615");
            AddArray("Roof", 1, 2);
            Tap("Roof");
            OpenCell("0,0");
            Tap("Tap to scan");
            Do("scan 121500000001");
            Tap("(tap image) portrait_module_unselected.png");
            Tap("Tap to scan");
            Do("scan 121500000002");
            BackTo("[SystemOverview]");
            Tap("(tap) Sync");
            WaitFor("Sync complete");
            string store = File.ReadAllText(Path.Combine(app.ServersData, "store.json"));
            Assert.Contains("\"system_name\": \"J15 Synced\"", store);
            Assert.Contains("\"serial_number\": \"122012345615\"", store);
            Assert.Contains("\"serial_num\": \"121500000002\"", store);
            Tap("(button) Done");
            PullInProgressSystems();
            WaitFor("J15 Synced");
            Tap("J15 Synced");
            WaitFor("Roof | 2 modules");
            Tap("Roof | 2 modules");
            Assert.Contains("(cell 0,0) 121500000001", Last(shown));
            Assert.Contains("(cell 0,1) 121500000002", Last(shown));
            DeleteSystem("J15 Synced");
            DeletePulledSeedSystems();

            // Another system with the same Envoy: the server refuses it and the app says why.
            NewSystem("J15 Refused", 1);
            AddEnvoy("122012345615");
            Tap("(tap) Sync");
            WaitFor("ALERT (DuplicateSNformat)");
            Assert.Contains("122012345615", Last(shown));
            Do("answer 0");
            WaitFor("Sync incomplete");
            Tap("(button) Done");
            DeleteSystem("J15 Refused");
        }

        [Fact]
        public void Job21_CombinedEnvoyIsResetThenProvisionedAndTheSystemMarkedCE()
        {
            // 127.0.0.8's Envoy is a combined one (mode cte); it is reached by its address from a system with a scanned module.
            NewSystem("J21 Combined", 1);
            AddEnvoy("122012345608");
            AddArray("Roof", 1, 1);
            Tap("Roof");
            OpenCell("0,0");
            Tap("Tap to scan");
            Do("scan 121200000081");
            BackTo("[SystemOverview]");
            Tap("(tap) Connect");
            WaitFor("[SearchingForEnvoyView]");
            Tap("(button) Connect via IP Address");
            Do("type 1 127.0.0.8");
            WaitFor("ALERT (CETermsAndConditions)");
            Do("answer 2");
            for (int i = 0; i < 40 && !Last(shown).Contains("ALERT (CEWhatIsGoingToHappen)"); i++)
                Do(Last(shown).Contains("ALERT (EnvoyUpdate") ? "answer 0" : "");
            Do("answer 1");
            Assert.Contains("[CommEnvoyView]", Last(shown));
            // The app gives the Envoy 100 s to come back from its reset before it provisions it.
            for (int i = 0; i < 200 && !Last(shown).Contains("[EnvoyWebView]"); i++)
            {
                Thread.Sleep(1000);
                Do(Last(shown).Contains("[ConfigEnvoyHelpPage]") ? "tap " + Item("Continue") : "");
            }
            Assert.Contains("Envoy 122012345608", Last(shown));
            Assert.Contains("1 devices provisioned", Last(shown));
            var envoy = Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber("122012345608");
            Assert.True(Jalnevel.InstallerToolkit.Configuration.Instance.JalnevelDatabase.GetSystemById((int)envoy.SystemId).Is_a_CE_System);
            Tap("(toolbar) Done");
            WaitFor("ALERT (EnvoyMobileReportAvailable)");
            Do("answer 2");
            WaitFor("[SystemOverview]");
            DeleteSystem("J21 Combined");
        }

        [Fact]
        public void Job26_RmaReplacementRefusedThenSubmitted()
        {
            PullInProgressSystems();
            WaitFor("Maple Street Residence");
            Tap("Maple Street Residence");
            WaitFor("1 authorized replacement");
            Tap("1 authorized replacement");
            Tap("(button) Replace Microinverter");
            Tap("(button) Next");
            // By hand first, with a new serial already in use: the cloud refuses it.
            Tap("keyboard_icon.png");
            Tap("(button) Next");
            Tap("keyboard_icon.png");
            Type("(entry Serial number", "121900000001");
            Tap("Submit Replacement");
            WaitFor("The replacements failed.");
            Tap("(button) OK");
            Assert.Contains("The device is already in use in the system Maple Street Residence.", Last(shown));
            Tap("(tap image) pencil.png");
            Tap("(button) Next");
            Do("scan 121900000002");
            // Each scan page gives way to the next once its scan is shown, which can outlast the screen's settling.
            WaitFor("[RmaScanNewPage]");
            Do("scan 121900000026");
            WaitFor("Replacement 121900000026");
            Tap("Submit Replacement");
            WaitFor("Replaced by 121900000026");
            Assert.Contains("[RmaSendStatusPage]", Last(shown));
            Assert.Contains("\"new_serial_num\": \"121900000026\"", File.ReadAllText(Path.Combine(app.ServersData, "store.json")));
            Tap("(button) Done");
            DeletePulledSeedSystems();
        }

        [Fact]
        public void Job27_ServiceMenuOpensTheCloudPages()
        {
            NewSystem("J27 Service", 1);
            Tap("Service");
            Tap("Request a Return");
            WaitFor("(web page)");
            Assert.Matches(@"\(web page\) https://web\.solarportal\.example/systems/\d+/request_return", Last(shown));
            Tap("(toolbar) Done");
            Tap("Install a Replacement");
            WaitFor("(web page)");
            Assert.Contains("/install_replacement?", Last(shown));
            Tap("(toolbar) Done");
            DeleteSystem("J27 Service");
        }
    }
}
