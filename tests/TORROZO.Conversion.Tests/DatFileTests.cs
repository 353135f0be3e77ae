/*
 * Exports a synthetic partial-discharge channel to DAT frames in several layouts: PRPD, acoustic,
 * empty and the Zaltadex variants. It reads them back through the parser and importers and checks
 * the pattern blocks, the length and CRC that frame each file, and that pulse counts and matrices
 * survive. Damaged and truncated files are checked as well. Every test starts from the fixture
 * Device builds, and the Read, Counts and AssertFrame helpers are shared.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zlib;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using TORROZO.Conversion;
using TORROZO.Conversion.Elmerix;
using TORROZO.Conversion.Utils;
using TORROZO.Conversion.Zaltadex;
using Xunit;

namespace TORROZO.Conversion.Tests
{
    public class DatFileTests
    {
        /// <summary>
        /// Minimal pulse for the fixture: Amplitude mirrors ActualAmplitude, and Time is
        /// ActualTimeOfArrival divided by 1000.
        /// </summary>
        class Pulse : IComplexPulse
        {
            public double Phase { get; set; }
            public double Amplitude => ActualAmplitude;
            public double Time => ActualTimeOfArrival / 1000;
            public double ActualAmplitude { get; set; }
            public double ActualTimeOfArrival { get; set; }
            public double TimeOfArrival => ActualTimeOfArrival;
            public FilterState FilterState { get; set; }
            public IPdChannel<IComplexPulse> Owner { get; set; }
            public double AdditionalShift { get; set; }
            public float TimeDelay => 0;
            public float Duration => 0;
        }

        static readonly DateTime Time = new DateTime(2024, 3, 4, 5, 6, 7, 89);

        // 40 pulses over one second at 50 Hz; the last one is filtered out.
        static PdChannelCollection<IComplexPulse> Device(int number, out PdChannel<IComplexPulse> channel)
        {
            // The matrix collection is built only after the channel has been added, at the end of
            // this method.
            var device = new PdChannelCollection<IComplexPulse> { Matrix = null };
            channel = new PdChannel<IComplexPulse>(number, device) { IsEnabled = true, MeasureLength = 1 };
            // Pulse i has phase 9i degrees (0 to 351), amplitude −70 + i (−70 to −31) and arrival
            // 25i. Only pulse 39 is disabled, so 39 valid pulses remain.
            for (int i = 0; i < 40; i++)
                channel.Add(new Pulse { Phase = i * 9, ActualAmplitude = -70 + i, ActualTimeOfArrival = i * 25, Owner = channel,
                                        FilterState = i == 39 ? FilterState.Disabled : FilterState.IS_VALID });
            device.Add(number, channel);
            device.Matrix = new MatrixCollection(device);
            return device;
        }

        static DatFile Read(byte[] dat) => DatFileParser.Parse(new MemoryStream(dat), true);

        /// <summary>
        /// Sums the counts of every cell of every matrix, which is how many pulses were binned.
        /// </summary>
        static int Counts(PdChannelCollection<IComplexPulse> device) => device.Matrix.Sum(m => m.Items.Sum(i => i.Count));

        static void AssertFrame(byte[] dat)
        {
            // The first four bytes hold the whole file length, and the last four hold the CRC32 of
            // everything before them.
            Assert.Equal(dat.Length, BitConverter.ToInt32(dat, 0));
            Assert.Equal(CRC32.Calculate(dat, dat.Length - 4), BitConverter.ToUInt32(dat, dat.Length - 4));
        }

        [Fact]
        public void PrpdExportReadsBackThroughImport()
        {
            var device = Device(1, out var channel);
            device.Appendix = new AppendixCollection();
            device.Appendix.Items.Add(new WaveformAppendixSync { Samples = new[] { 1f, -2f, 3f } });
            var dat = DatFileConverter.ConvertPRPD(device, channel, new UserCodeICU { SubstationName = "North" }, new LogicalNode(), Time, null, Weather.Unknow);
            AssertFrame(dat);

            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, dat);
            var imported = DatConverter.GetPdDevice(path, out var file);
            File.Delete(path);

            // The generation time is packed as decimal digits yyyyMMddHHmmssfff: 2024 03 04 05 06
            // 07 089.
            Assert.Equal(20240304050607089, file.Header.fileGenerationTime);
            Assert.Equal(new[] { PatternType.UHF_PRPD, PatternType.UHF_PRPS, PatternType.USER_DATA }, file.Blocks.Select(b => b.Type).ToArray());
            // The USER_DATA block holds the appendix samples as the BitConverter bytes of each
            // float, zlib-compressed.
            Assert.Equal(new[] { 1f, -2f, 3f }.SelectMany(BitConverter.GetBytes), ZlibStream.UncompressBuffer(file.Blocks[2].Data));
            // 0.02 s is one cycle at 50 Hz.
            Assert.Equal(0.02, imported.Period, 6);
            Assert.Equal(0, imported.Single().Number);
            // 39, because the disabled pulse is not counted.
            Assert.Equal(39, Counts(imported));
        }

        [Fact]
        public void AcousticAndEmptyExportsCarryTheirPatterns()
        {
            var device = Device(2, out var channel);
            // The acoustic channel uses the same number as the PD channel, which ConvertAC needs
            // in order to find its waveform.
            var ac = new AcousticDevice { new AcousticChannel { Number = 2, SamplingRate = 1000000 } };
            for (int i = 0; i < 10; i++)
                ac[0].Points.Add(new BaseAcousticPoint(i, i, 50, ac[0]));
            var dat = DatFileConverter.ConvertAC(device, channel, ac, new UserCodeICU(), new LogicalNode(), Time, null, 1, 0.5f, 0.1f, 0.2f);
            AssertFrame(dat);
            var file = Read(dat);
            Assert.Equal(new[] { PatternType.AC_Feature, PatternType.AC_Phase, PatternType.AC_Pulse, PatternType.AC_Waveform }, file.Blocks.Select(b => b.Type).ToArray());
            Assert.Equal(new double[] { 0, 4, 8 }, DatFileBlock.ParseArray(file.Blocks[3].Data, DataType.FLOAT));
            // 40 equals all of the fixture's pulses, the disabled one included, against 39 for the
            // PRPD export.
            Assert.Equal(40, Counts(DatConverter.PdDeviceFromDatFile(file, null)));

            // An empty export is still a complete frame with a length and a CRC, but it carries no
            // blocks.
            var empty = DatFileConverter.ConvertEmpty(new UserCodeICU(), Time);
            AssertFrame(empty);
            Assert.Empty(Read(empty).Blocks);
        }

        [Fact]
        public void ZaltadexExportsReadBack()
        {
            var device = Device(3, out var channel);
            // Channel 3 gets a 128 by 101 matrix spanning amplitudes 0 to 100, with two occupied
            // cells.
            var matrix = new DevicePdMatrix(device.Matrix) { Channel = 3, MeasurementType = MeasurementType.HF, Mx = 128, My = 101, MinAmp = 0, MaxAmp = 100 };
            matrix.Items.Add(new DevicePdMatrixItem { X = 10, Y = 30, Count = 5 });
            matrix.Items.Add(new DevicePdMatrixItem { X = 64, Y = 70, Count = 2 });
            device.Matrix.Add(matrix);
            var sys = new DeviceInfoZaltadex();

            // The matrix is carried cell for cell through export and import.
            var prpd = DatFileConverterZaltadex.Convert(device, channel, sys, Time, null);
            AssertFrame(prpd);
            var imported = DatConverter.PdDeviceFromDatFile(Read(prpd), null).Matrix.Single();
            // Sorted before comparing, because only the cells matter, not the order in which the
            // import yields them.
            Assert.Equal(new[] { (10, 30, 5), (64, 70, 2) }, imported.Items.Select(i => (i.X, i.Y, i.Count)).OrderBy(i => i));
            Assert.Equal(100, imported.MaxAmp);

            var tev = Read(DatFileConverterZaltadex.ConvertTEV(device, channel, sys, Time, null));
            // The TEV export has a single block, and its maximum amplitude is stored as raw bytes
            // read back as a float.
            var amp = (TEVAmplitude)tev.Blocks.Single().Header;
            Assert.Equal(70f, BitConverter.ToSingle(amp.maxAmplitude, 0), 3);

            var wave = new WaveformAppendix();
            // One raw waveform item with a 16-byte payload and a DT of 10; the exported sample
            // rate checked below is 100000000.
            wave.Waveform.Add(new WaveformAppendixItem { Payload = new byte[16], Header = { Source = WaveformSource.Raw, DT = 10 } });
            var ac = Read(DatFileConverterZaltadex.ConvertAC(device, channel, wave, Time, null, 1, 1, 1, 1, sys));
            Assert.Equal(new[] { PatternType.AC_Feature, PatternType.AC_Phase, PatternType.AC_Pulse, PatternType.AC_Waveform }, ac.Blocks.Select(b => b.Type).ToArray());
            Assert.Equal(100000000, ((ACWaveform)ac.Blocks[3].Header).sampleRate);
        }

        [Fact]
        public void UnknownChannelFallsBackToPulsesOrFails()
        {
            var device = Device(4, out var channel);
            // The only matrix belongs to channel 9, so channel 4 has none.
            device.Matrix.Add(new DevicePdMatrix(device.Matrix) { Channel = 9, MeasurementType = MeasurementType.TEV, Mx = 8, My = 8 });
            // No matrix for channel 4: the pattern is built from the usable pulses.
            var dat = DatFileConverterZaltadex.Convert(device, channel, new DeviceInfoZaltadex(), Time, null);
            Assert.Equal(39, Counts(DatConverter.PdDeviceFromDatFile(Read(dat), null)));
            // An acoustic export needs the waveform of the same channel.
            Assert.Throws<NullReferenceException>(() => DatFileConverter.ConvertAC(device, channel, new AcousticDevice(), new UserCodeICU(), new LogicalNode(), Time, null, 0, 0, 0, 0));
        }

        [Fact]
        public void AnAcousticChannelWithoutMatrixIsExportedFromItsPulses()
        {
            var device = Device(6, out var channel);
            // The AE measurement type still has no matrix, so the export again falls back to the
            // 39 valid pulses.
            channel.MeasurementType = MeasurementType.AE;
            var dat = DatFileConverterZaltadex.Convert(device, channel, new DeviceInfoZaltadex(), Time, null);
            Assert.Equal(39, Counts(DatConverter.PdDeviceFromDatFile(Read(dat), null)));
        }

        [Fact]
        public void DamagedFilesAreDetectedOrYieldNoMatrix()
        {
            var device = Device(5, out var channel);
            var dat = DatFileConverter.ConvertPRPD(device, channel, new UserCodeICU(), new LogicalNode(), Time, null);

            // Flipping one bit in the body leaves the stored CRC trailer no longer matching the
            // content.
            dat[600] ^= 0x10;
            Assert.NotEqual(CRC32.Calculate(dat, dat.Length - 4), BitConverter.ToUInt32(dat, dat.Length - 4));

            // Cut inside the PRPD data: the block is too short for its m x n grid.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, dat.Take(2000).ToArray());
            // The import still returns a device, with an empty matrix collection rather than an
            // exception.
            Assert.Empty(DatConverter.GetPdDevice(path, out _).Matrix);
            File.WriteAllBytes(path, dat.Take(100).ToArray());
            // With only 100 bytes, no PD class can be read and null is returned.
            Assert.Null(DatConverter.GetPduClass(path));
            File.Delete(path);
        }
    }
}
