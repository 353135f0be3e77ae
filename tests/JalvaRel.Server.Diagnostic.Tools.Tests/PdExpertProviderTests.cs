/*
 * Tests the two ways PD-Expert settings reach a device: from a settings file and from the server
 * database. The file provider is configured through static properties (Filepath, EquipmentType).
 * Each file test sets them before creating a provider and clears the path in finally, because
 * every later instance would otherwise read the same file. The database provider takes the stored
 * rules through the TestSite adapter, and the group and binding rows through SqlCommands. Each
 * database test first points SqlCommands' static connection string at its own fresh database.
 */
using System;
using System.IO;
using System.Linq;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.Tests;
using netExtensionLib.Xml;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// PD-Expert: the rules a device is diagnosed with come from a .pdes file (Privilix Portable) or from the
    /// server's data_store with the device's phase names and 120-degree channels from its bindings and groups.
    /// </summary>
    public class PdExpertProviderTests
    {
        /// <summary>
        /// Builds settings whose defects get ids 1, 2, … in argument order, so Rules("Corona",
        /// "Surface") gives Corona id 1 and Surface id 2; with no arguments the settings have no
        /// defects.
        /// </summary>
        static PdExpertSettings Rules(params string[] defects)
        {
            var settings = new PdExpertSettings();
            for (int i = 0; i < defects.Length; i++)
                settings.Defects.Add(new PdDefect { Id = i + 1, Name = defects[i] });
            return settings;
        }

        [Fact]
        public void FileProviderDiagnosesWithThePdesFileForEveryDevice()
        {
            // A new GUID name in the temp folder keeps this file apart from any other run's; the
            // finally block deletes it.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdes");
            try
            {
                // The provider reads this serialized copy back from disk, so the assertions check
                // a real round trip through the file.
                Rules("Corona", "Surface").FileSerializeAs(path);
                // Both properties are static: they hold for every PdExpertFileResultProvider,
                // whatever device id GetSettings is later given.
                PdExpertFileResultProvider.Filepath = path;
                PdExpertFileResultProvider.EquipmentType = GeneralEquipmentType.Cable;

                var settings = new PdExpertFileResultProvider().GetSettings(12345);

                Assert.Equal(new[] { "Corona", "Surface" }, settings.Defects.Select(d => d.Name));
                // The equipment type comes from the static EquipmentType, not from the file's
                // contents.
                Assert.Equal(GeneralEquipmentType.Cable, settings.CurrentEquipmentType);
            }
            finally
            {
                // Clearing the static path stops later tests from reading a file that is about to
                // be deleted.
                PdExpertFileResultProvider.Filepath = null;
                File.Delete(path);
            }
        }

        [Fact]
        public void FileProviderWithoutItsFileHasNoRulesAndNoDescriptions()
        {
            // netExtensionLib reads a missing settings file as empty settings: no defect rules, so nothing is found.
            PdExpertFileResultProvider.Filepath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdes");
            try
            {
                var provider = new PdExpertFileResultProvider();

                Assert.Empty(provider.GetSettings(1).Defects);
                // With no defect rules and an empty channel collection, the description list comes
                // back empty.
                Assert.Empty(provider.GetResultDescription(new PdChannelCollection<IComplexPulse>(), 1, ProcessingMode.Regular, out var result, false, true));
            }
            finally
            {
                PdExpertFileResultProvider.Filepath = null;
            }
        }

        [Fact]
        public void DatabaseProviderTakesTheStoredRulesWithTheDevicesPhaseNamesAndShiftedChannels()
        {
            using (var db = new ServerDatabase())
            {
                var site = new TestSite(db.ConnectionString);
                // The equipment type is stored as the enum's integer text in the site's settings
                // and comes back as CurrentEquipmentType.
                site.Site.Settings.Add(new GeoObjectSetting { Key = "EQUIPMENT_TYPE", Value = ((int)GeneralEquipmentType.Cable).ToString() });
                site.AddDevice(21, 2100, "GIS-DM");
                JalvaRel.Server.DB.SqlCommands.ConnectionString = db.ConnectionString;
                // SUBSYSTEMSETTINGS has to be present for any settings to come back (the last test
                // gets null without it); its bytes are not checked here.
                site.SetStoredData(new StoredData { Key = "SUBSYSTEMSETTINGS", Name = "s", Data = new byte[] { 1 } });
                site.SetStoredData(new StoredData { Key = "PDEXPERTSETTINGS", Name = "p", Data = Rules("Corona").SaveBinary() });
                db.Execute("insert into dat_device (id_device, s_type, unique_number) values (21, 'GIS-DM', 2100)");
                // Group 50 is channel 1 with PDEXPERT_USE3PHASE '1' and group 51 is channel 2 with
                // '0', so only channel 1 should end up in TripeShiftChannels.
                db.Execute("insert into dic_group (id_group, channel) values (50, 1), (51, 2)");
                db.Execute("insert into dat_device_group (id_device, id_group) values (21, 50), (21, 51)");
                db.Execute("insert into dat_group_settings (id_group, s_key, s_value) values (50, 'PDEXPERT_USE3PHASE', '1'), (51, 'PDEXPERT_USE3PHASE', '0')");
                // Binding 7 ties device unique number 2100 to object 1; its phase-name settings
                // follow.
                db.Execute("insert into diag_stand_alone_expert_bindings (id, device_unique_key, id_object, id_rule_external) values (7, 2100, 1, 2)");
                // PH_C has an empty value, which is expected to leave phase C out of PhaseNames
                // instead of mapping it to an empty name.
                db.Execute("insert into diag_stand_alone_expert_bindings_settings (id_standalone, s_key, value) values (7, 'PH_A', 'L1'), (7, 'PH_C', '')");

                var settings = new PdExpertDBResultProvider().GetSettings(21);

                Assert.Equal("Corona", settings.Defects.Single().Name);
                Assert.Equal(GeneralEquipmentType.Cable, settings.CurrentEquipmentType);
                Assert.Equal(new uint[] { 1 }, settings.TripeShiftChannels);
                Assert.Equal("L1", settings.PhaseNames[ChannelPhase.A]);
                Assert.False(settings.PhaseNames.ContainsKey(ChannelPhase.C));
            }
        }

        [Fact]
        public void DatabaseProviderHasNoRulesWhileNoSubsystemsAreStored()
        {
            using (var db = new ServerDatabase())
            {
                var site = new TestSite(db.ConnectionString);
                site.AddDevice(22, 2200, "GIS-DM");
                JalvaRel.Server.DB.SqlCommands.ConnectionString = db.ConnectionString;
                site.SetStoredData(new StoredData { Key = "PDEXPERTSETTINGS", Name = "p", Data = Rules("Corona").SaveBinary() });

                // With only PDEXPERTSETTINGS stored, the provider returns null rather than empty
                // settings.
                Assert.Null(new PdExpertDBResultProvider().GetSettings(22));
            }
        }
    }
}
