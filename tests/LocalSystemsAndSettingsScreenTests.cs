using System;
using System.Text.RegularExpressions;
using Jalnevel.InstallerToolkit;
using Xunit;

using static InstallerToolkit.Tests.AppSession;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// Jobs as a user types them on the host's screen: the database on start, local
    /// systems (create, browse, search, edit, delete), the barcode input and About.
    /// </summary>
    [Collection("App")]
    public class LocalSystemsAndSettingsScreenTests
    {
        readonly AppSession app;
        readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 6);

        public LocalSystemsAndSettingsScreenTests(AppSession app) => this.app = app;

        /// <summary>Systems › + › the new system's page.</summary>
        string AddSystemPage()
        {
            string shown = app.Open("Systems");
            if (Last(shown).Contains("ALERT (NoSystems)"))
                return app.Do("answer 1");
            return app.Do("tap " + Item(shown, "(toolbar)"));
        }

        /// <summary>A system in Australia, New South Wales, made through its page.</summary>
        string CreateSystem(string name)
        {
            string shown = AddSystemPage();
            shown = app.Do("type " + Item(shown, "System Name") + " " + name, "tap " + Item(shown, "#CountryButton"));
            shown = app.Do("tap " + Item(shown, "Australia"));
            shown = app.Do("type " + Item(shown, "Street address) =") + " 1 Main St", "type " + Item(shown, "City") + " Sydney",
                "tap " + Item(shown, "#StateProvinceButton"));
            shown = app.Do("tap " + Item(shown, "New South Wales"));
            return app.Do("type " + Item(shown, "Postal code") + " 2000", "tap " + Item(shown, "(toolbar) Save"));
        }

        [Fact]
        public void Job3_DatabaseIsAtTheCurrentVersionWithCountriesAndRegions()
        {
            app.Home();
            app.Host.Main.Invoke(() =>
            {
                Assert.Equal(JalnevelDatabaseInfo.latestDatabaseVersion, Configuration.Instance.JalnevelDatabase.GetDatabaseVersion());
                Assert.Contains(Configuration.Instance.JalnevelDatabase.GetCountries(), c => c.CountryName == "Australia");
                Assert.Contains(Configuration.Instance.JalnevelDatabase.GetStates("AU"), s => s.StateName == "New South Wales");
            });
        }

        [Fact]
        public void Job7_CreateRefusesEmptyNameAndBadPostcodeThenSavesAndLists()
        {
            string shown = AddSystemPage();
            Assert.Contains("ALERT (SystemIsBlank)", app.Do("tap " + Item(shown, "(toolbar) Save")));
            app.Do("answer 0");

            shown = app.Do("type " + Item(shown, "System Name") + " Site " + tag, "tap " + Item(shown, "#CountryButton"));
            shown = app.Do("tap " + Item(shown, "Australia"));
            shown = app.Do("type " + Item(shown, "Street address) =") + " 1 Main St", "type " + Item(shown, "City") + " Sydney",
                "tap " + Item(shown, "#StateProvinceButton"));
            shown = app.Do("tap " + Item(shown, "New South Wales"));
            Assert.Contains("= New South Wales", shown);
            shown = app.Do("type " + Item(shown, "Postal code") + " 12345", "tap " + Item(shown, "(toolbar) Save"));
            Assert.Contains("ALERT (InvalidPostalCode)", shown);

            shown = app.Do("answer 0", "type " + Item(shown, "Postal code") + " 2000", "tap " + Item(shown, "(toolbar) Save"));
            Assert.Contains("[SystemsList]", Last(shown));
            Assert.Contains("Site " + tag + " | 1 Main St, Sydney, NSW 2000", shown);
        }

        [Fact]
        public void Job6_SearchFiltersTheListAndSwipeDeleteRemoves()
        {
            CreateSystem("Alpha " + tag);
            string shown = CreateSystem("Beta " + tag);
            shown = app.Do("type " + Item(shown, "(entry Name or reference ID)") + " Beta " + tag);
            Assert.Contains("Beta " + tag, Last(shown));
            Assert.DoesNotContain("Alpha " + tag, Last(shown));

            shown = app.Do("type " + Item(shown, "(entry Name or reference ID)") + " " + tag);
            shown = app.Do("tap " + (Item(shown, "Alpha " + tag) + 1));
            Assert.Contains("ALERT (SystemDeleteNeverSynced)", shown);
            shown = app.Do("answer 0");
            Assert.DoesNotContain("Alpha " + tag, Last(shown));
            Assert.Contains("Beta " + tag, Last(shown));
            // the list stays filtered for the tests after this one unless the search is cleared
            app.Do("type " + Item(shown, "(entry Name or reference ID)"));
        }

        [Fact]
        public void Job8_EditRenamesAndDeleteRemoves()
        {
            string shown = CreateSystem("Gamma " + tag);
            shown = app.Do("tap " + Item(shown, "Gamma " + tag));
            Assert.Contains("[SystemOverview]", Last(shown));
            shown = app.Do("tap " + Item(shown, "(toolbar) Edit"));
            shown = app.Do("type " + Item(shown, "System Name") + " Delta " + tag, "tap " + Item(shown, "(toolbar) Save"));
            Assert.Contains("==== < Delta " + tag + " [SystemOverview]", Last(shown));

            shown = app.Do("tap " + Item(shown, "(toolbar) Edit"));
            shown = app.Do("tap " + Item(shown, "(button) Delete System"));
            Assert.Contains("ALERT (SystemDeleteNeverSynced)", shown);
            shown = app.Do("answer 0");
            Assert.Contains("[SystemsList]", Last(shown));
            Assert.DoesNotContain("Delta " + tag, Last(shown));
        }

        [Fact]
        public void Job31_BarcodeInputIsChosenAndStored()
        {
            string shown = app.Open("Settings");
            shown = app.Do("tap " + Item(shown, "#BarcodeCell"));
            shown = app.Do("tap " + Item(shown, "(tap)"));
            Assert.Contains("ALERT (SelectScanner)", shown);
            shown = app.Do("answer 2");
            Assert.Equal(Configuration.ScanningInputDevice.Scanner, Configuration.Instance.ScanningInput);
            shown = app.Do("tap " + Item(shown, "(tap)"), "answer 1");
            Assert.Equal(Configuration.ScanningInputDevice.Camera, Configuration.Instance.ScanningInput);
            app.Do("back");
        }

        [Fact]
        public void Job33_AboutShowsTheVersion()
        {
            string shown = app.Open("Settings");
            shown = app.Do("tap " + Item(shown, "About"));
            Assert.Contains("[AboutPage]", Last(shown));
            Assert.Contains("1.0.0", Last(shown));
            app.Do("back");
        }
    }
}
