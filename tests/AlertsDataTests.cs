using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Xunit;

namespace InstallerToolkit.Tests
{
    public class AlertsDataTests
    {
        public AlertsDataTests() => TestPlatform.Init();

        // Read the way ToolkitAlerts reads the document the file service hands it.
        static AlertsData Load()
        {
            string xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "AllAlerts.xml"));
            var serializer = new XmlSerializer(typeof(AlertsData), new XmlRootAttribute("document"));
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return (AlertsData)serializer.Deserialize(reader);
            }
        }

        [Fact]
        public void AlertsFileReadsIntoAlertsDataWithOneAlertPerId()
        {
            var alerts = Load().Alerts;
            Assert.NotEmpty(alerts);
            Assert.All(alerts, a => Assert.False(string.IsNullOrEmpty(a.AlertID)));
            Assert.Equal(alerts.Count, alerts.Select(a => a.AlertID).Distinct().Count());
        }

        [Fact]
        public void EveryAlertHasItsMessageTitleAndButtonTexts()
        {
            // The title is always looked up when the alert is shown, so every alert needs one; the
            // buttons are looked up only when named, and at least one must be named.
            var missing = Load().Alerts
                .SelectMany(a => new[] { a.AlertID, a.LocalizedTitleKey ?? "(no title)" }
                    .Concat(new[] { a.LocalizedCancelButtonTitleKey, a.LocalizedOtherButtonTitle1Key,
                        a.LocalizedOtherButtonTitle2Key, a.LocalizedOtherButtonTitle3Key }.Where(k => !string.IsNullOrEmpty(k)).DefaultIfEmpty("(no button)"))
                    .Where(k => JalnevelLocalization.GetLocalizedString(LocalizationType.ToolkitInstaller, k, null) == null)
                    .Select(k => a.AlertID + ": " + k))
                .ToList();
            Assert.Empty(missing);
        }
    }
}
