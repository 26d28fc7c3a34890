using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>Issue 10's array job on the new array view (Debug's "Use New Array View" switch).</summary>
    [Collection("App")]
    public class Jobs10CocosTests
    {
        readonly AppSession app;

        public Jobs10CocosTests(AppSession app) => this.app = app;

        static string Last(string shown) => shown.Substring(System.Math.Max(0, shown.LastIndexOf("==== ")));

        string shown = "";

        string Do(params string[] commands)
        {
            shown = app.Do(commands);
            if (Last(shown).Contains("ALERT (DownloadITK3AppBanner)"))
                shown = app.Do("answer 1");
            return shown;
        }

        string Tap(string text)
        {
            var match = Regex.Match(Last(shown), @"\[(\d+)\][^\n]*" + Regex.Escape(text));
            Assert.True(match.Success, text + " is not on the screen:\n" + Last(shown));
            return Do("tap " + match.Groups[1].Value);
        }

        string Type(string field, string text)
        {
            var match = Regex.Match(Last(shown), @"\[(\d+)\][^\n]*" + Regex.Escape(field));
            Assert.True(match.Success, field + " is not on the screen:\n" + Last(shown));
            return Do("type " + match.Groups[1].Value + " " + text);
        }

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

        /// <summary>Debug shows in the menu once the hidden password is typed (it also picks QA, put back to Production).</summary>
        void ToggleNewArrayView()
        {
            app.Home();
            Do("menu");
            if (!Last(shown).Contains("Debug"))
            {
                Tap("Settings");
                Do("tap 1", "answer 0");
                Tap("Log In");
                Do("type 2 <qa2>");
                if (Last(shown).Contains("ALERT"))
                    Do("answer 1");
                Do("back", "menu");
            }
            Tap("Debug");
            Tap("(button) Production");
            var match = Regex.Match(Last(shown), @"Use New Array View\n\s*\[(\d+)\]");
            Assert.True(match.Success, Last(shown));
            Do("toggle " + match.Groups[1].Value);
        }

        [Fact]
        public void Job12_NewArrayViewScansAModuleAndSavesAnAddedOne()
        {
            ToggleNewArrayView();
            try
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
                Type("(entry System Name", "J12 Cocos");
                Type("(entry Number of microinverters", "2");
                Type("(entry AC Batteries", "0");
                Type("(entry Street address", "Hauptstr 1");
                Type("(entry City", "Berlin");
                Type("(entry Postal code", "10115");
                Type("(entry First name", "Hans");
                Type("(entry Last name", "Owner");
                Type("(entry Email", "hans@example.com");
                Type("(entry Phone", "030123456");
                Tap("(toolbar) Save");
                Tap("J12 Cocos");
                WaitFor("[SystemOverview]");
                Tap("(tap) Envoys");
                Tap("Add New Envoy");
                Type("(entry Serial Number", "122012345622");
                Tap("(tap) Arrays");
                Type("(entry Array name", "Roof");
                Tap("Rows | Columns");
                Type("(number Columns", "2");
                Tap("(button) Done");
                Tap("(toolbar) Save");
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
                ToggleNewArrayView();
                app.Home();
                Do("menu");
                Tap("Systems");
                var match = Regex.Match(Last(shown), @"J12 Cocos[^\n]*\n\s*\[(\d+)\] \(swipe\) Delete");
                if (match.Success)
                    Do("tap " + match.Groups[1].Value, "answer 0");
            }
        }
    }
}
