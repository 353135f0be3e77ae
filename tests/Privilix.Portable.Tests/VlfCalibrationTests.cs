using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;
using JalvaRel.IO.F73;
using ModbusDevice;
using netExtensionLib.Xml;
using Privilix.Portable.DataModel;
using Privilix.Portable.ViewModels;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The VLF window's calibration (VLFCalibrationWindowViewModel, as VLFCalibrationWindow runs it): the TDR traces of
    /// the selected channel read from the stand-in CDM-6/15/30/45 give the velocity and attenuation, and Done keeps the
    /// traces as a measurement in the root directory (the record VLFWindow lists); Cancel keeps none.
    /// </summary>
    public class VlfCalibrationTests : IDisposable
    {
        // 10 ns samples: the injected pulse (2 V at sample 1) and its reflection (1 V at sample 6).
        private static readonly double[] Trace = { 0, 2, 0.5, 0, 0, 0, 1, 0 };
        private readonly string _root = Path.Combine(Path.GetTempPath(), "privilix-vlf-" + Guid.NewGuid().ToString("N"));

        public VlfCalibrationTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Starts the calibration on channel 2 of a 100 m line and steps the device's TDR counter until a trace is
        /// analysed; then Done (or Cancel with revert).
        /// </summary>
        private VLFCalibrationWindowViewModel Calibrate(bool revert)
        {
            using (var stand = new StandInDevice(0, false, 1, "CDM-6/15/30/45"))
            {
                var read = new List<byte>();
                read.AddRange(BigEndian(BitConverter.GetBytes(10f)));
                read.AddRange(new byte[] { 0, 1, 0, 3, 0, (byte)Trace.Length });
                foreach (var sample in Trace)
                    read.AddRange(BigEndian(BitConverter.GetBytes((float)sample)));
                stand.Resources[Tuple.Create(Cdm6153045OnlineReader.TdrResource, (ushort)0, (ushort)0)] = read.ToArray();
                var model = new VLFCalibrationWindowViewModel(new DeviceModbusTests.Device("CDM-6/15/30/45", stand.Port), _root, null, 2, null, 100);
                model.Start().Wait();
                var watch = Stopwatch.StartNew();
                while (model.Count == 0 && watch.Elapsed < TimeSpan.FromSeconds(10))
                {
                    stand.DataStore.HoldingRegisters[Cdm6153045OnlineReader.TdrCounterRegister + 1]++;
                    Thread.Sleep(200);
                }
                model.Apply(revert).Wait();
                return model;
            }
        }

        private static byte[] BigEndian(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        [Fact]
        public void DoneKeepsTheTracesAnalysedAsAMeasurementCancelNone()
        {
            var model = Calibrate(false);

            Assert.True(model.Count > 0);
            // Vop = 2 * 100 m / (5 samples * 10 ns), Att = 1 V / 2 V.
            Assert.Equal(4, model.Vop, 6);
            Assert.Equal(50, model.Att, 6);
            Assert.Equal(Path.Combine(_root, model.SavedFileTime.Ticks + ".ms"), model.SavedFilePath);
            var saved = model.SavedFilePath.FileDeserializeAs<DeviceMeasurement>();
            Assert.Equal(("CDM-6/15/30/45", model.SavedFileTime), (saved.DeviceType, saved.Time));
            var header = saved.Blocks.Single(b => b.Type == 0).GetData().Deserialize<stParameters>();
            Assert.True(header.HasRfm());
            Assert.Equal(1, header.PDParameters.PDTableParam[2].On);
            var rfm = saved.Blocks.Single(b => b.Type == 8).GetData();
            var tdr = rfm.Deserialize<stTDRParam>();
            Assert.Equal((3, Trace.Length, model.Count, 1e-8f), (tdr.NumChan, tdr.SizeRFM, tdr.CountRFM, tdr.dt));
            var offset = System.Runtime.InteropServices.Marshal.SizeOf(typeof(stTDRParam));
            Assert.Equal(offset + model.Count * Trace.Length * 2, rfm.Length);
            // Each trace in counts of Coeff mV.
            for (int i = 0; i < model.Count * Trace.Length; i++)
                Assert.Equal(Trace[i % Trace.Length], BitConverter.ToInt16(rfm, offset + i * 2) * tdr.Coeff / 1000.0, 1e-4);

            File.Delete(model.SavedFilePath);
            model = Calibrate(true);
            Assert.True(model.Count > 0);
            Assert.Null(model.SavedFilePath);
            Assert.Empty(Directory.GetFiles(_root));
        }
    }
}
