using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects.Selectors;
using JalvaRel.Data;
using JalvaRel.Invadb;
using JalvaRel.Server.Tests;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// Job 1, the PD browser of a stored measurement: a signal-browser plug-in turns the raw blocks the adapter
    /// gives into the device's PD channels (what PdBrowser then shows), and CDM plug-ins list the save times.
    /// </summary>
    public class PdBrowserTests
    {
        static readonly DateTime Saved = new DateTime(2026, 5, 6, 7, 8, 9);

        static readonly Tuple<int, double, float>[] Pulses =
        {
            Tuple.Create(0, 1.5, -41f), Tuple.Create(0, 7.25, -38f), Tuple.Create(2, 2.0, -45f), Tuple.Create(0, 13.0, -52f),
        };

        static List<RawDataItem> Items(IEnumerable<Tuple<int, byte[]>> blocks, long deviceId) =>
            blocks.Select((b, i) => new RawDataItem { Id = i, Type = b.Item1, Data = b.Item2, DeviceId = deviceId, Savetime = Saved }).ToList();

        [Fact]
        public void GisDmPluginBuildsTheStoredMeasurement()
        {
            var site = new TestSite();
            site.RawItems.AddRange(Items(PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses), 5));

            var device = new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved });

            Assert.Equal(new[] { 0, 2 }, device.Select(c => c.Number));
            Assert.Equal(new[] { -41f, -38f, -52f }, device.First(c => c.Number == 0).Select(p => (float)p.ActualAmplitude));
        }

        [Fact]
        public void GisDmPluginUnpacksTheBlocksPackedIntoOne()
        {
            var site = new TestSite();
            var blocks = PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses);
            var packed = BlockCompressor.Compress(blocks, b => b.Item2, b => b.Item1, b => false);
            site.RawItems.Add(new RawDataItem { Id = 0, Type = 3, Data = packed, DeviceId = 5, Savetime = Saved });

            var device = new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved });

            Assert.Equal(Pulses.Length, device.Sum(c => c.Count));
        }

        [Fact]
        public void MeasurementWithoutItsHeaderBlockGivesNoDevice()
        {
            var site = new TestSite();
            site.RawItems.AddRange(Items(PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses).Where(b => b.Item1 != 0), 5));

            Assert.Null(new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved }));
        }

        [Fact]
        public void CdmPluginListsTheSaveTimesOfTheChosenChannelsWithinTheRange()
        {
            using (var db = new ServerDatabase())
            {
                InvadbSchemeValidator.Validate(db.ConnectionString);
                new TestSite(db.ConnectionString);
                db.Execute("insert into dat_device (id_device, s_type, s_name) values (3, 'CDM-6/15/30/45', 'cdm'), (4, 'CDM-6/15/30/45', 'other')");
                db.Execute("insert into dat_signals_info (id_device, savetime, channel) values (3, '2026-01-01 10:00', 0), (3, '2026-01-01 11:00', 1), " +
                           "(3, '2026-01-01 12:00', 0), (3, '2026-01-02 10:00', 0), (4, '2026-01-01 10:30', 0)");

                var details = new CDM6ignalBrowser().GetHighlightDetails(3, new DateTime(2026, 1, 1, 10, 0, 0), new DateTime(2026, 1, 1, 12, 0, 0), new uint[] { 0 });
                var all = CDM6ignalBrowser.BaseHighlightDetails(3, new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), null);

                Assert.Equal(new[] { new DateTime(2026, 1, 1, 10, 0, 0), new DateTime(2026, 1, 1, 12, 0, 0) }, details.Single().Items.OrderBy(t => t));
                Assert.Equal(3, all.Single().Items.Count);
            }
        }
    }
}
