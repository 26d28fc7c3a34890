using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// The rules scanning rests on: how a scanned label becomes serial numbers (the regex lists
    /// come from the servers' manifest, read at start-up), and the database checks NodeView makes
    /// before it places a microinverter (duplicate serial, microinverters per Envoy).
    /// </summary>
    [Collection("App")]
    public class ScanRulesTests
    {
        readonly AppSession app;

        public ScanRulesTests(AppSession app) => this.app = app;

        [Fact]
        public void LabelWithSerialAndPartNumberGivesBoth()
        {
            var data = ScannedStringParserUtility.ParseSerialString("S:121234567890,p:800-00103 0501");
            Assert.True(data.ScanSuccessful);
            Assert.Equal("121234567890", data.PcuSerialNumber);
            Assert.Equal("800-00103-r05", data.PartNumber);
        }

        [Fact]
        public void LabelWithOnlyAPartNumberIsNoSuccessfulScan()
        {
            var data = ScannedStringParserUtility.ParseSerialString("p:800-00103 0501");
            Assert.False(data.ScanSuccessful);
            Assert.Equal("800-00103-r05", data.PartNumber);
        }

        [Fact]
        public void ScannerOnAnAzertyKeyboardIsReadAsQwerty()
        {
            // "s:123456789012" as a scanner typing into a French keyboard layout sends it.
            var data = ScannedStringParserUtility.ParseSerialString("sM&é\"'(-è_çà&é");
            Assert.True(data.ScanSuccessful);
            Assert.Equal("123456789012", data.PcuSerialNumber);
        }

        [Fact]
        public void PlainCodesAreSortedByTheManifestsPatterns()
        {
            // the patterns come with the version manifest, read once the app is up and logged in
            app.Home();
            var microinverter = ScannedStringParserUtility.ParseSerialString("121234567801");
            Assert.True(microinverter.ScanSuccessful);
            Assert.Equal("121234567801", microinverter.PcuSerialNumber);
            var pvModule = ScannedStringParserUtility.ParseSerialString("PV0000000002");
            Assert.True(pvModule.ScanSuccessful);
            Assert.Equal("PV0000000002", pvModule.PvSerialNumber);
            Assert.Null(pvModule.PcuSerialNumber);
            Assert.False(ScannedStringParserUtility.ParseSerialString("12AB").ScanSuccessful);
        }

        [Fact]
        public void AnotherNodesSerialIsADuplicateButTheNodesOwnIsNot()
        {
            var db = Configuration.Instance.JalnevelDatabase;
            var inverter = new JalnevelInverter { Serial_Number = "121299990001", NodeId = 990001, EnvoyId = 990001 };
            db.AddInverterToDb(inverter);
            try
            {
                Assert.True(db.IsSerialNumberInDb("121299990001"));
                Assert.Empty(db.CheckDuplicateInverterBySerialNumber("121299990001", 990001));
                Assert.Single(db.CheckDuplicateInverterBySerialNumber("121299990001", 990002));
            }
            finally
            {
                db.DeleteInverterFromDb(inverter.InverterId);
            }
        }

        [Fact]
        public void AnEnvoyTakesMicroinvertersUpToItsMaximum()
        {
            var db = Configuration.Instance.JalnevelDatabase;
            int max = Configuration.Instance.MAX_INVERTERS_PER_ENVOY;
            Configuration.Instance.MAX_INVERTERS_PER_ENVOY = 2;
            var first = new JalnevelInverter { Serial_Number = "121299990011", NodeId = 990011, EnvoyId = 990010 };
            var second = new JalnevelInverter { Serial_Number = "121299990012", NodeId = 990012, EnvoyId = 990010 };
            try
            {
                db.AddInverterToDb(first);
                Assert.True(db.IsEnvoyInverterCountLessThanMax(990010));
                db.AddInverterToDb(second);
                Assert.False(db.IsEnvoyInverterCountLessThanMax(990010));
                Assert.True(db.IsEnvoyInverterCountLessThanMax(990020));
            }
            finally
            {
                Configuration.Instance.MAX_INVERTERS_PER_ENVOY = max;
                db.DeleteInverterFromDb(first.InverterId);
                db.DeleteInverterFromDb(second.InverterId);
            }
        }
    }
}
