using System;
using System.Collections.Generic;
using System.Linq;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;
using Xunit;

namespace InstallerToolkit.Tests
{
    /// <summary>
    /// How systems pulled from the cloud land in the phone's database (SystemsListModel, the
    /// merge it uses) and when the cloud's copy counts as newer than the last sync.
    /// </summary>
    [Collection("App")]
    public class SystemsSyncRulesTests : IDisposable
    {
        const int CloudId = 3901;
        readonly AppSession app;
        readonly int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public SystemsSyncRulesTests(AppSession app) => this.app = app;

        static EnlightenSystem Pulled(string name, string city, int updatedAt) => new EnlightenSystem
        {
            system_id = CloudId,
            system_name = name,
            reference = "REF-3901",
            stage = 2,
            updated_at = updatedAt,
            expected_pcu_count = 4,
            envoy_serial_numbers = new List<string>(),
            address = new EnlightenSystemAddress { street1 = "5 Elm Street", city = city, state = "IL", postal_code = "62701", country = "US" },
        };

        static JalnevelSystem Local() => Configuration.Instance.JalnevelDatabase.GetSystemByEnlightenSystemId(CloudId);

        public void Dispose()
        {
            app.Host.Main.Invoke(() =>
            {
                foreach (var system in Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb().Where(s => s.EnlightenSystemId == CloudId))
                    JalnevelSystem.DeleteSystem(system.SystemId);
            });
        }

        [Fact]
        public void SystemPulledTwiceIsStoredOnce()
        {
            var model = new SystemsListModel();
            int first = 0, second = 0, count = 0;
            app.Host.Main.Invoke(() =>
            {
                first = model.AddNewJalnevelSystemFromEnlightenSystem(Pulled("Elm Street", "Springfield", now - 3600));
                second = model.AddNewJalnevelSystemFromEnlightenSystem(Pulled("Elm Street", "Springfield", now - 3600));
                count = Configuration.Instance.JalnevelDatabase.GetAllSystemsBasicFromDb().Count(s => s.EnlightenSystemId == CloudId);
            });
            Assert.NotEqual(0, first);
            Assert.Equal(first, second);
            Assert.Equal(1, count);
        }

        [Fact]
        public void PullMergesNewerCloudDataIntoUntouchedSystem()
        {
            var model = new SystemsListModel();
            JalnevelSystem merged = null;
            app.Host.Main.Invoke(() =>
            {
                model.AddNewJalnevelSystemFromEnlightenSystem(Pulled("Elm Street", "Springfield", now - 3600));
                model.updateLocalSystem(Pulled("Elm Street Home", "Chatham", now));
                merged = Local();
            });
            Assert.Equal("Elm Street Home", merged.SystemName);
            Assert.Equal("Chatham", merged.City_Town);
            Assert.Equal("US-IL", merged.State);
        }

        [Fact]
        public void PullKeepsLocalChanges()
        {
            var model = new SystemsListModel();
            JalnevelSystem kept = null;
            app.Host.Main.Invoke(() =>
            {
                model.AddNewJalnevelSystemFromEnlightenSystem(Pulled("Elm Street", "Springfield", now - 3600));
                var local = Local();
                local.SystemName = "Elm Street (edited)";
                local.Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(local);
                model.updateLocalSystem(Pulled("Elm Street Home", "Chatham", now));
                kept = Local();
            });
            Assert.Equal("Elm Street (edited)", kept.SystemName);
            Assert.Equal("Springfield", kept.City_Town);
        }

        [Fact]
        public void CloudIsNewerOnlyWhenChangedAfterTheLastSync()
        {
            var system = new JalnevelSystem();
            system.InitJalnevelSystem();
            system.Last_Push_to_Enlighten = Configuration.Instance.FromUnixTime(now - 60);
            system.Last_Pull_from_Enlighten = system.Last_Push_to_Enlighten;
            Assert.False(Pulled("Elm Street", "Springfield", now - 60).IsEnlSystemNewerThanLastSyncOfSystem(system));
            Assert.True(Pulled("Elm Street", "Springfield", now).IsEnlSystemNewerThanLastSyncOfSystem(system));
        }
    }
}
