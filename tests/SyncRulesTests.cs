using System;
using System.Collections.Generic;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// Which side wins when a system is merged with the cloud's copy during a sync
    /// (SyncUtility.MergeSyncInfoForSystem): the cloud's data for a system new on the phone or
    /// changed only in the cloud, the phone's when only it changed, nothing when neither did.
    /// </summary>
    [Collection("App")]
    public class SyncRulesTests
    {
        const int CloudTime = 1767225600;

        public SyncRulesTests(AppSession app) { }

        static EnlightenSystem Cloud(string name, int expected) => new EnlightenSystem
        {
            system_id = 2001,
            stage = 2,
            updated_at = CloudTime,
            system_name = name,
            expected_pcu_count = expected,
            envoy_serial_numbers = new List<string> { "122012345601" },
            address = new EnlightenSystemAddress { city = "Springfield", country = "US", street1 = "12 Maple Street", postal_code = "62701", state = "IL" },
        };

        static JalnevelSystem Phone(int enlightenId, bool cloudNewer, bool changedHere) => new JalnevelSystem
        {
            EnlightenSystemId = enlightenId,
            SystemName = "Phone name",
            Expected_PCU_Count = 4,
            Last_Enlighten_Update = Configuration.Instance.FromUnixTime(CloudTime).AddSeconds(cloudNewer ? -60 : 0),
            Updated_Locally = changedHere,
        };

        [Fact]
        public void SystemNewOnThePhoneTakesTheCloudsData()
        {
            var phone = Phone(0, false, true);
            Assert.True(SyncUtility.MergeSyncInfoForSystem(phone, Cloud("Cloud name", 6), true));
            Assert.Equal(2001, phone.EnlightenSystemId);
            Assert.Equal("Cloud name", phone.SystemName);
            Assert.Equal("US-IL", phone.State);
            Assert.Equal("122012345601", phone.EnlightensListOfEnvoySerialNumbers);
        }

        [Fact]
        public void ChangedOnlyInTheCloudTakesTheCloudsData()
        {
            var phone = Phone(2001, true, false);
            SyncUtility.MergeSyncInfoForSystem(phone, Cloud("Cloud name", 6), true);
            Assert.Equal("Cloud name", phone.SystemName);
            Assert.Equal(6, phone.Expected_PCU_Count);
        }

        [Fact]
        public void ChangedOnlyOnThePhoneKeepsThePhonesData()
        {
            var phone = Phone(2001, false, true);
            SyncUtility.MergeSyncInfoForSystem(phone, Cloud("Cloud name", 6), true);
            Assert.Equal("Phone name", phone.SystemName);
            Assert.Equal(4, phone.Expected_PCU_Count);
        }

        [Fact]
        public void ChangedOnBothSidesKeepsThePhonesDataButTheHigherCount()
        {
            var phone = Phone(2001, true, true);
            SyncUtility.MergeSyncInfoForSystem(phone, Cloud("Cloud name", 6), true);
            Assert.Equal("Phone name", phone.SystemName);
            Assert.Equal(6, phone.Expected_PCU_Count);
            var lower = Phone(2001, true, true);
            SyncUtility.MergeSyncInfoForSystem(lower, Cloud("Cloud name", 3), true);
            Assert.Equal(4, lower.Expected_PCU_Count);
        }
    }
}
