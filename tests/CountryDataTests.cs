using System.IO;
using Jalnevel.InstallerToolkit.Data;
using Jalnevel.InstallerToolkit.Models;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>The bundled country files, read by the app's own readers through the host's file service.</summary>
    [Collection("App")]
    public class CountryDataTests
    {
        readonly AppSession app;

        public CountryDataTests(AppSession app) => this.app = app;

        [Fact]
        public void CountryFilesSeedCountriesAndRegions()
        {
            var db = new DataAccess(Path.Combine(app.DataFolder, "countries-" + System.Guid.NewGuid().ToString("N") + ".db3"));
            db.AddCountryAndStateCodesToDb();
            Assert.Equal("YES", db.GetCountryDetails("US").supported);
            Assert.Equal("zip", db.GetCountryDetails("US").ziporpost);
            Assert.Contains(db.GetStates("US"), s => s.statecode == "US-CA" && s.StateName == "California");
            Assert.Contains(db.GetSupportedCountries(), c => c.countrycode == "FR");
            Assert.True(db.GetCountries().Count > db.GetSupportedCountries().Count);
        }

        [Fact]
        public void PostcodeIsCheckedAgainstTheCountryRule()
        {
            app.Home();
            var system = new JalnevelSystem { Country = "US", Postal_Code = "62701" };
            Assert.Equal(string.Empty, system.ValidateSystemAddressPostalCode());
            system.Postal_Code = "6270";
            Assert.Equal("InvalidZipCode", system.ValidateSystemAddressPostalCode());
            system.Postal_Code = "";
            Assert.Equal("ZipCodeIsReqd", system.ValidateSystemAddressPostalCode());
            system.Country = "GB";
            system.Postal_Code = "62701";
            Assert.Equal("InvalidPostalCode", system.ValidateSystemAddressPostalCode());
        }
    }
}
