using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.IO;
using Xfinium.Pdf;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// The rules behind connecting to and provisioning an Envoy: canConnectToBackbone's part-number
    /// and release gates (the running app's manifest from the cloud stand-in: supportedEnvoys
    /// 800-00550/551/556, oldest release 3.0.0), the disabled-release and forced-update rules of a
    /// given manifest (AppVersionChecker's unit-testing mode), and ProvEnvoyDirectViewModel's diff
    /// between the phone and the Envoy stand-in's /prov at 127.0.0.2 (what is added, what deleted),
    /// and EnvoyReportView's reading of a report in a release's form.
    /// </summary>
    [Collection("App")]
    public class EnvoyRulesTests
    {
        readonly AppSession app;

        public EnvoyRulesTests(AppSession app)
        {
            this.app = app;
            app.Home();
        }

        static JalnevelEnvoy Envoy(string partNumber, string software) => new JalnevelEnvoy("127.0.0.2")
        {
            Serial_Number = "122012345601",
            Part_Number = partNumber,
            Software_Version = software,
        };

        /// <summary>canConnectToBackbone on the main thread, and the alert it left open (answered).</summary>
        (bool, string) Connect(JalnevelEnvoy envoy)
        {
            bool result = false;
            app.Host.Main.Invoke(() => result = envoy.canConnectToBackbone());
            string shown = app.Do();
            if (shown.Contains("ALERT"))
                app.Do("answer 0");
            return (result, shown);
        }

        [Fact]
        public void PartNumberOutsideTheManifestIsRefused()
        {
            // 800-00553 is an Envoy-S the built-in list knows, but the manifest does not support it.
            var (accepted, shown) = Connect(Envoy("800-00553-r01", "D5.0.49"));
            Assert.False(accepted);
            Assert.Contains("EnvoyCannotBeUsedForBackbone", shown);
            (accepted, shown) = Connect(Envoy("800-00550-r03", "D5.0.49"));
            Assert.True(accepted);
            Assert.DoesNotContain("ALERT", shown);
        }

        [Fact]
        public void ReleaseOlderThanTheManifestsOldestIsRefused()
        {
            var (accepted, shown) = Connect(Envoy("800-00551-r03", "D2.6.43"));
            Assert.False(accepted);
            Assert.Contains("EnvoySoftwareUpdate", shown);
            // 3.5.0 is below the built-in 3.9.0 but not below the manifest's 3.0.0.
            (accepted, _) = Connect(Envoy("800-00551-r03", "D3.5.0"));
            Assert.True(accepted);
        }

        static AppVersionChecker Read(string controls)
        {
            string manifest = "{\"mobileApps\":[{\"name\":\"Installer.Toolkit.Android\",\"latestVersion\":\"1.0.0\",\"warnIfOlderThanVersion\":\"1.0.0\","
                + "\"oldestSupportedVersion\":\"1.0.0\",\"disabledVersions\":[]}],"
                + "\"appSpecificControls\":[{\"name\":\"Installer.Toolkit\",\"appVersions\":[{\"appVersion\":\"1.0.0\",\"oldestSupportedEnvoyRelease\":\"3.0.0\","
                + "\"disabledEnvoyReleases\":[\"4.10.X\",\"5.0.49\"]}]," + controls + "}]}";
            var checker = new AppVersionChecker(true);
            checker.UpdateAppInfoFromEnlighten(true, "1.0.0", manifest).Wait();
            return checker;
        }

        [Fact]
        public void DisabledEnvoyReleasesAreRefusedWithXStandingForAnyNumber()
        {
            var checker = Read("\"envoyForcedUpdates\":[]");
            bool valid;
            Assert.True(checker.toolkitIsPreventedFromConnectingToEnvoy(new Version(4, 10, 35), out valid));
            Assert.True(valid);
            Assert.True(checker.toolkitIsPreventedFromConnectingToEnvoy(new Version(5, 0, 49), out valid));
            Assert.False(checker.toolkitIsPreventedFromConnectingToEnvoy(new Version(5, 0, 50), out valid));
            Assert.False(checker.toolkitIsPreventedFromConnectingToEnvoy(new Version(4, 9, 35), out valid));
            Assert.True(valid);
        }

        [Fact]
        public void UpdateIsForcedOnlyFromTheRangeToAtLeastTheMinimum()
        {
            var checker = Read("\"envoyForcedUpdates\":[{\"region\":\"all\",\"startingRelease\":\"4.2\",\"endingRelease\":\"4.10.*\",\"minimumUpdateRelease\":\"5.0.0\"}]");
            Assert.True(checker.envoyUpdateShouldBeForced(new Version(4, 2, 27), new Version(5, 0, 49), "all"));
            Assert.True(checker.envoyUpdateShouldBeForced(new Version(4, 10, 35), new Version(5, 0, 0), "all"));
            Assert.False(checker.envoyUpdateShouldBeForced(new Version(4, 1, 99), new Version(5, 0, 49), "all"));
            Assert.False(checker.envoyUpdateShouldBeForced(new Version(4, 11, 0), new Version(5, 0, 49), "all"));
            Assert.False(checker.envoyUpdateShouldBeForced(new Version(4, 2, 27), new Version(4, 12, 0), "all"));
        }

        static HashSet<JalnevelInverter> Inverters(params string[] serials) =>
            new HashSet<JalnevelInverter>(serials.Select(s => new JalnevelInverter { Serial_Number = s, Admin_State = 1 }));

        /// <summary>This test's serials among the microinverters the Envoy's /prov holds.</summary>
        static List<string> OnEnvoy(JalnevelEnvoy envoy)
        {
            var report = JsonConvert.DeserializeObject<ProvisionReport>(envoy.getProvisioning().Result);
            return (report.dev_types ?? new List<devTypes>()).Where(t => t.dev_type == "1")
                .SelectMany(t => t.part_nums).SelectMany(p => p.serial_nums).Select(s => s.sn).Where(s => s.StartsWith("12159999")).OrderBy(s => s).ToList();
        }

        /// <summary>
        /// The Envoy holds A and B, the phone B and C: the diff asks before deleting A (the answer
        /// given), then provisions; gives what the Envoy holds afterwards.
        /// </summary>
        List<string> Provision(string answer)
        {
            var envoy = Envoy("800-00550-r03", "D5.0.49");
            const string a = "121599990001", b = "121599990002", c = "121599990003";
            Assert.True(envoy.setProvisioning(Inverters(a, b).ToList()).Result);
            var done = new TaskCompletionSource<bool>();
            var model = new ProvEnvoyDirectViewModel(null, envoy, null);
            app.Host.Main.Post(async () =>
            {
                try
                {
                    await model.ExaminingReceivedData(Inverters(a, b), Inverters(b, c));
                    await model.ProvisionInverters();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            string shown = app.Do();
            Assert.Contains("ProvDirectWantToDeleteVerifiedSingular", shown);
            app.Do(answer);
            Assert.True(done.Task.Wait(30000));
            var held = OnEnvoy(envoy);
            envoy.provDelete(Inverters(a, b, c).ToList()).Wait();
            return held;
        }

        [Fact]
        public void ProvisioningAddsThePhonesDevicesAndDeletesTheEnvoysOnlyWhenAllowed()
        {
            Assert.Equal(new[] { "121599990002", "121599990003" }, Provision("answer 0"));
            Assert.Equal(new[] { "121599990001", "121599990002", "121599990003" }, Provision("answer 1"));
        }

        /// <summary>The text a PDF draws, one line per string shown, read back through each font's ToUnicode map
        /// (PdfSharpCore writes one glyph per range and wraps long strings).</summary>
        static string PdfText(PdfFixedDocument doc)
        {
            var saved = new MemoryStream();
            doc.Save(saved);
            var text = new StringBuilder();
            foreach (PdfSharpCore.Pdf.PdfPage page in PdfReader.Open(saved, PdfDocumentOpenMode.ReadOnly).Pages)
            {
                var fonts = page.Resources.Elements.GetDictionary("/Font");
                var maps = fonts.Elements.Keys.ToDictionary(name => name, name =>
                {
                    var cmap = Encoding.ASCII.GetString(fonts.Elements.GetDictionary(name).Elements.GetDictionary("/ToUnicode").Stream.UnfilteredValue);
                    return Regex.Matches(cmap, @"<([0-9A-Fa-f]{4})>\s*<[0-9A-Fa-f]{4}>\s*<([0-9A-Fa-f]{4})>").ToDictionary(m => m.Groups[1].Value.ToUpperInvariant(), m => (char)Convert.ToInt32(m.Groups[2].Value, 16));
                });
                Dictionary<string, char> map = null;
                foreach (var content in page.Contents.Elements.Select(e => ((PdfReference)e).Value).OfType<PdfDictionary>())
                    foreach (Match m in Regex.Matches(Encoding.ASCII.GetString(content.Stream.UnfilteredValue), @"(/\w+) [\d.]+ Tf|<([0-9A-Fa-f\s]*)>\s*Tj"))
                    {
                        var hex = Regex.Replace(m.Groups[2].Value, @"\s", "").ToUpperInvariant();
                        if (m.Groups[1].Success)
                            map = maps[m.Groups[1].Value];
                        else
                            text.AppendLine(string.Concat(Enumerable.Range(0, hex.Length / 4).Select(k => map[hex.Substring(k * 4, 4)])));
                    }
            }
            return text.ToString();
        }

        [Fact]
        public void ReportBefore4_4CountsEachMicroinverterOnceInHtmlAndPdf()
        {
            var envoy = new JalnevelEnvoy("127.0.0.4") { Serial_Number = "122012345603", Part_Number = "800-00556-r03", Software_Version = "D3.18.10" };
            var micros = Inverters("121599990041", "121599990042").ToList();
            using var client = AppSession.Network();
            // Only these two: what another test left on this Envoy goes first.
            client.DeleteAsync("http://127.0.0.4/prov").Result.EnsureSuccessStatusCode();
            Assert.True(envoy.setProvisioning(micros).Result);
            try
            {
                envoy.Envoy_Report_Data = client.GetStringAsync("http://127.0.0.4/installer/toolkit/report.json").Result;
                Assert.Contains("tpm_status_groups", envoy.Envoy_Report_Data);
                EnvoyReportView view = null;
                app.Host.Main.Invoke(() => view = new EnvoyReportView(envoy));
                string pdf = PdfText(view.doc);
                foreach (var shown in new[] { view.htmlData, pdf })
                {
                    Assert.Contains("2 microinverters", shown);
                    Assert.Contains("IEEE 1547 default", shown);
                    Assert.Single(Regex.Matches(shown, "121599990041"));
                }
            }
            finally
            {
                envoy.provDelete(micros).Wait();
            }
        }

        [Fact]
        public void ProfilesAreHiddenOnlyForMainlandUsSystems()
        {
            // userCanViewTPMForSystem decides whether the Envoy's installer page offers profiles;
            // a US system saved without a state has no "US-XX" code to read.
            bool Offered(string country, string state) => new JalnevelSystem { Country = country, State = state }.userCanViewTPMForSystem();
            Assert.False(Offered("US", "US-CA"));
            Assert.True(Offered("US", "US-HI"));
            Assert.True(Offered("FR", string.Empty));
            Assert.True(Offered("US", string.Empty));
        }

        [Fact]
        public void EnvoyWithAnEmptySerialTakesTheGatewaysSerial()
        {
            // The default constructor leaves the serial empty, not null.
            var envoy = new JalnevelEnvoy { IP_Address = "127.0.0.2" };
            Assert.Equal(EnvoyResponse.OK, envoy.GetEnvoyInformation().Result);
            Assert.Equal("122012345601", envoy.Serial_Number);
        }

        [Fact]
        public void DevicesRecordedAgainAsUnassignedKeepTheirType()
        {
            // A disconnect records the Envoy's devices that are in no array; the next disconnect
            // records them again (EnvoyWebView.HandleDisconnect).
            var acm = new JalnevelInverter { Serial_Number = "121599990051", DeviceType = (int)JalnevelInverter.InvDeviceType.ACM };
            int recorded = -1;
            app.Host.Main.Invoke(() =>
            {
                for (int disconnect = 0; disconnect < 2; disconnect++)
                    JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(new List<JalnevelInverter> { acm }, 9051, 0);
                recorded = Configuration.Instance.JalnevelDatabase.GetUnassignedDeviceFromDbBySerialNumber(acm.Serial_Number).DeviceType;
                Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceWithSerialNumberFromDb(acm.Serial_Number);
            });
            Assert.Equal((int)JalnevelInverter.InvDeviceType.ACM, recorded);
        }
    }
}
