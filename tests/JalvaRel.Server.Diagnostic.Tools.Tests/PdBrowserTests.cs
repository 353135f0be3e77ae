/*
 * Feeds stored raw blocks, built by PdDatasets and held by a TestSite, to GISDMSignalBrowser and
 * checks the PD device it returns. The checks cover its channels and amplitudes, the sample step
 * and phase shift carried in the blocks, pulse durations and frequency, blocks packed into one
 * item, and a missing header. The browsers are never handed the TestSite, so they reach its raw
 * items through process-wide state, and the assembly runs its tests one at a time. The CDM test
 * uses a real ServerDatabase with the validated scheme and rows inserted by SQL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects.Selectors;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Invadb;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.C3D;
using JalvaRel.Server.Tests;
using ModbusDevice;
using netExtensionLib.Xml;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// The PD browser of a stored measurement: a signal-browser plug-in turns the raw blocks the adapter
    /// gives into the device's PD channels (what PdBrowser then shows), and CDM plug-ins list the save times.
    /// </summary>
    public class PdBrowserTests
    {
        /// <summary>
        /// Every raw item carries this save time, and every lookup asks for the same time.
        /// </summary>
        static readonly DateTime Saved = new DateTime(2026, 5, 6, 7, 8, 9);

        /// <summary>
        /// Item1 is the channel and Item3 the amplitude. Channel 0 has three pulses and channel 2
        /// has one.
        /// </summary>
        static readonly Tuple<int, double, float>[] Pulses =
        {
            Tuple.Create(0, 1.5, -41f), Tuple.Create(0, 7.25, -38f), Tuple.Create(2, 2.0, -45f), Tuple.Create(0, 13.0, -52f),
        };

        /// <summary>
        /// Id is the block's index and Type its kind. Here 0 is the header and 1 a pulse block, as
        /// StoredHfDevice reads them.
        /// </summary>
        static List<RawDataItem> Items(IEnumerable<Tuple<int, byte[]>> blocks, long deviceId) =>
            blocks.Select((b, i) => new RawDataItem { Id = i, Type = b.Item1, Data = b.Item2, DeviceId = deviceId, Savetime = Saved }).ToList();

        [Fact]
        public void GisDmPluginBuildsTheStoredMeasurement()
        {
            var site = new TestSite();
            site.RawItems.AddRange(Items(PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses), 5));

            var device = new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved });

            // Only channels that have pulses appear.
            Assert.Equal(new[] { 0, 2 }, device.Select(c => c.Number));
            // Channel 0's amplitudes come back in the order they were given.
            Assert.Equal(new[] { -41f, -38f, -52f }, device.First(c => c.Number == 0).Select(p => (float)p.ActualAmplitude));
        }

        /// <summary>
        /// The stand-in's GIS-DM measurement with its header's phase shift set as Privilix Portable's folder compression
        /// sets it (MainWindow.CompressFolder), its forms taken 2.5 ns a sample, from HF sensors.
        /// </summary>
        static IPdDevice<IComplexPulse> StoredHfDevice()
        {
            var blocks = PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses);
            // Block 0 is the type-0 header; the changed copy is serialized back into its place.
            var header = blocks[0].Item2.Deserialize<stParameters>();
            header.PDParameters.PhaseShift = 30;
            blocks[0] = Tuple.Create(0, header.Serialize());
            // Starting at 1 skips the header, and only type-1 pulse blocks are rewritten.
            for (int i = 1; i < blocks.Count; i++)
            {
                if (blocks[i].Item1 != 1)
                    continue;
                var pulses = GisDmPulseBlock.Read(blocks[i].Item2);
                pulses.SampleStep = 2.5f;
                pulses.Source = 0;
                blocks[i] = Tuple.Create(1, pulses.ToColumns());
            }
            // The site is not kept; filling its RawItems is enough for the browser call that
            // follows.
            new TestSite().RawItems.AddRange(Items(blocks, 5));
            return new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved });
        }

        [Fact]
        public void GisDmPluginHandsOnTheSampleStepFormsAndPhaseShiftOfTheDataset()
        {
            var device = StoredHfDevice();

            // What the form plot's time axis, the cable tab and the PD-expert zones (PdWrapper) read.
            Assert.Equal(2.5, device.WaveformSamplingPeriod);
            Assert.True(device.WaveformsLoaded);
            Assert.Equal(30, device.PhaseShift);
        }

        [Fact]
        public void PulsesOfAStoredMeasurementLastAndRingAsTheirForms()
        {
            // Each form rings at a period of 4 samples (10 ns, 100 MHz): -41, 0, 20.5, 0, -10.25 ... for -41, so the pulse
            // stands at 0.3 of its peak or more for samples 0 to 2, 7.5 ns.
            var device = StoredHfDevice();
            // Gathers pulse durations into counts per bin.
            var analysis = new FreqAnalysis(FreqAnalysisType.Duration, FreqAnalysisSource.Count);
            analysis.Append(device, Saved);
            // The PD-expert domain of channel 0 as the defect panel shows it (a defect without rules: the unclassified entry).
            PdExpertFileResultProvider.Filepath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdes");
            new PdExpertSettings { Defects = { new PdDefect { Id = 1, Name = "Corona" } } }.FileSerializeAs(PdExpertFileResultProvider.Filepath);
            try
            {
                // The result for the device's first channel on device 5.
                var domain = new PdExpertFileResultProvider().GetResultDescription(device, device.First(), 5, 0, false, out _, false).Single().Domain;

                // Three samples at 2.5 each give 7.5, compared to three decimal places.
                Assert.All(device.SelectMany(c => c), p => Assert.Equal(7.5, p.Duration, 3));
                // The three channel-0 pulses all fall into the bin that Convert gives for 7.5.
                Assert.Equal(3, analysis.Result[0].Items.Single().Values[(int)analysis.Convert(7.5)]);
                // A 10 ns period is 100 MHz; the range allows for the estimate.
                Assert.InRange(domain.FreqAvg, 80, 120);
            }
            finally
            {
                File.Delete(PdExpertFileResultProvider.Filepath);
                PdExpertFileResultProvider.Filepath = null;
            }
        }

        [Fact]
        public void GisDmPluginUnpacksTheBlocksPackedIntoOne()
        {
            var site = new TestSite();
            var blocks = PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses);
            // All blocks packed into one item, stored as type 3.
            var packed = BlockCompressor.Compress(blocks, b => b.Item2, b => b.Item1, b => false);
            site.RawItems.Add(new RawDataItem { Id = 0, Type = 3, Data = packed, DeviceId = 5, Savetime = Saved });

            var device = new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved });

            // All four pulses come back out of the packed item.
            Assert.Equal(Pulses.Length, device.Sum(c => c.Count));
        }

        [Fact]
        public void MeasurementWithoutItsHeaderBlockGivesNoDevice()
        {
            var site = new TestSite();
            // Every block except the type-0 header.
            site.RawItems.AddRange(Items(PdDatasets.Blocks("GIS-DM", 77, Saved, Pulses).Where(b => b.Item1 != 0), 5));

            Assert.Null(new GISDMSignalBrowser().GetPdDevice(new SignalBrowserContext { DeviceId = 5, Time = Saved }));
        }

        [Fact]
        public void CdmPluginListsTheSaveTimesOfTheChosenChannelsWithinTheRange()
        {
            using (var db = new ServerDatabase())
            {
                // Validate adds the side tables, dat_signals_info among them.
                InvadbSchemeValidator.Validate(db.ConnectionString);
                new TestSite(db.ConnectionString);
                db.Execute("insert into dat_device (id_device, s_type, s_name) values (3, 'CDM-6/15/30/45', 'cdm'), (4, 'CDM-6/15/30/45', 'other')");
                // Device 3 has channel 0 at 10:00, 12:00 and 10:00 the next day, and channel 1 at
                // 11:00. Device 4 has one row at 10:30.
                db.Execute("insert into dat_signals_info (id_device, savetime, channel) values (3, '2026-01-01 10:00', 0), (3, '2026-01-01 11:00', 1), " +
                           "(3, '2026-01-01 12:00', 0), (3, '2026-01-02 10:00', 0), (4, '2026-01-01 10:30', 0)");

                var details = new CDM6ignalBrowser().GetHighlightDetails(3, new DateTime(2026, 1, 1, 10, 0, 0), new DateTime(2026, 1, 1, 12, 0, 0), new uint[] { 0 });
                var all = CDM6ignalBrowser.BaseHighlightDetails(3, new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), null);

                // Both ends of the range are included. The channel-1 row, the device-4 row and the
                // next day fall outside. OrderBy avoids depending on the returned order.
                Assert.Equal(new[] { new DateTime(2026, 1, 1, 10, 0, 0), new DateTime(2026, 1, 1, 12, 0, 0) }, details.Single().Items.OrderBy(t => t));
                // With null channels every channel counts. The range ends at midnight, so 10:00,
                // 11:00 and 12:00 give 3.
                Assert.Equal(3, all.Single().Items.Count);
            }
        }
    }
}
