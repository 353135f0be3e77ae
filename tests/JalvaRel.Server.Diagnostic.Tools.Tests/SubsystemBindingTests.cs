using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalvaRel.CommonObjects;
using JalvaRel.Server.Tests;
using Jalvarel.Expert.Kernel;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// Subsystem bindings: what the binding editor writes (a stand-alone binding of a subsystem to a device
    /// with its overridden threshold) is what the subsystem report reads back.
    /// </summary>
    public class SubsystemBindingTests
    {
        /// <summary>
        /// The stored subsystem rules (data_store SUBSYSTEMSETTINGS). The tools read them once a process
        /// (StaticSubsystemList), so every test here stores the same ones.
        /// </summary>
        private static void StoreSubsystems(TestSite site)
        {
            var collection = new SubsystemCollection();
            var subsystem = new Subsystem { Key = "S1", ExternalId = 5, Name = "Rule" };
            subsystem.Settings.Items.Add(new SettingsItem { Key = "T1", Name = "Limit", Type = System.TypeCode.Double, Mode = SettingMode.Threshold, Val = "10" });
            subsystem.Settings.Items.Add(new SettingsItem { Key = "C1", Name = "Constant", Type = System.TypeCode.Double, Val = "1" });
            collection.Subsystems.Add(subsystem);
            site.SetStoredData(new StoredData { Key = "SUBSYSTEMSETTINGS", Name = "s", Data = collection.ToByteArray() });
        }

        [Fact]
        public void StoredBindingAndItsThresholdShowInTheSubsystemReport()
        {
            using (var db = new ServerDatabase())
            {
                var site = new TestSite(db.ConnectionString);
                site.AddDevice(41, 4100, "GIS-DM");
                site.AddDevice(42, 4200, "GIS-DM");
                StoreSubsystems(site);
                SqlCommands.ConnectionString = db.ConnectionString;

                // As SubsystemBindingWindow saves a device's rules: the binding, then its overridden settings.
                var id = SqlCommands.InsertStandAloneWithExternalRule(5, 4100, new uint[0], site.Site.Id);
                SqlCommands.SetStandAloneSettings(new List<StandAloneSetting> { new StandAloneSetting { IdStandAlone = id, Key = "T1", Value = "25" } });

                var report = new SubsystemReport();
                report.Load(CultureInfo.InvariantCulture);

                var devices = report.Objects.Single().Items;
                var item = devices.Single(d => d.Source.Id == 41).Items.Single();
                Assert.Equal("S1", item.Source.Key);
                Assert.Equal("25", item.Threshoplds.Single().Value);
                Assert.Empty(devices.Single(d => d.Source.Id == 42).Items);
            }
        }

        [Fact]
        public void RemovedOverrideFallsBackToTheSubsystemsThreshold()
        {
            using (var db = new ServerDatabase())
            {
                var site = new TestSite(db.ConnectionString);
                site.AddDevice(43, 4300, "GIS-DM");
                StoreSubsystems(site);
                SqlCommands.ConnectionString = db.ConnectionString;
                var id = SqlCommands.InsertStandAloneWithExternalRule(5, 4300, new uint[0], site.Site.Id);
                SqlCommands.SetStandAloneSettings(new List<StandAloneSetting> { new StandAloneSetting { IdStandAlone = id, Key = "T1", Value = "25" } });

                // The editor's reset of one setting: its row goes, the subsystem's own value shows again.
                SqlCommands.DeleteStandAloneSettings(id, "T1");
                var report = new SubsystemReport();
                report.Load(CultureInfo.InvariantCulture);

                var item = report.Objects.Single().Items.Single(d => d.Source.Id == 43).Items.Single();
                Assert.Equal("10", item.Threshoplds.Single().Value);
            }
        }
    }
}
