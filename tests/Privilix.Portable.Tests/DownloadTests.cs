using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalvaRel.IO;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using ModbusDevice;
using netExtensionLib.Xml;
using Privilix.Portable.DataModel;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The device's measurements read into a folder of the working directory. DeviceFolder, PortableDevice,
    /// MeasureInfo and MainWindow do not load under Mono (members of WPF types), so the read runs as
    /// DeviceFolder.ReadRange sets it up (function 73, command 4, AllLost from the folder's newest measurement, retries
    /// with reconnect; LoadRange gives 2000-01-01 or, synchronizing, the newest held), each dataset handed on is kept
    /// as DeviceFolder.SaveData, SaveMeasurement and TryRepack write it (023's DeviceMeasurement in &lt;ticks&gt;.ms),
    /// and a corrupt dataset is answered as MainWindow's read-error handler answers (OK: Continue, Cancel: Cancel).
    /// </summary>
    public class DownloadTests : IDisposable
    {
        private static readonly DateTime T0 = new DateTime(2026, 3, 4, 10, 0, 0);
        private static readonly DateTime All = new DateTime(2000, 1, 1);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "privilix-download-" + Guid.NewGuid().ToString("N"));

        public DownloadTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Function73Reader.ReadErrorHandler = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>A GIS-DM dataset (header, pulse block of 40 pulses, PRPD tables) measured at time.</summary>
        private static List<Tuple<int, byte[]>> Dataset(StandInDevice device, DateTime time)
        {
            var blocks = PdDatasets.Blocks("GIS-DM", 1, time, Enumerable.Range(0, 40).Select(i => Tuple.Create(0, i * 2.5, -40f + i)));
            PdDatasets.Add(device, time, blocks);
            return blocks;
        }

        /// <summary>DeviceFolder.ReadRange's read; each dataset handed on is saved as its result handler saves it.</summary>
        private ExecutionState Read(StandInDevice device, DateTime from)
        {
            var connection = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = device.Port };
            var reader = new Function73Reader { InfiniteRetries = true, ReconnectHandler = connection.CreateModbusMaster };
            reader.Result += (sender, e) => Save((Function73ResultBlocks)e.Result);
            using (var master = connection.CreateModbusMaster())
            {
                return reader.Execute(connection.ModbusAddress, new F73ExecutionCondition { ReadSignalCase = ReadSignalCase.AllLost, Command73 = 4, From = from }, master);
            }
        }

        private void Save(Function73ResultBlocks blocks)
        {
            var measurement = new DeviceMeasurement { Time = blocks.Time };
            foreach (var f in blocks.Blocks)
            {
                measurement.Blocks.Add(new DeviceMeasurement.Block { Data = f.Data, IsArchived = f.Archived, Type = f.Type });
            }
            var path = Path.Combine(_folder, string.Format("{0}.{1}", measurement.Time.Ticks, "ms"));
            Assert.False(File.Exists(path));
            measurement.FileSerializeAs(path);
            if (measurement.Repack())
            {
                measurement.FileSerializeAs(path);
            }
        }

        /// <summary>The folder's measurements by time, as the folder lists its files.</summary>
        private SortedDictionary<DateTime, DeviceMeasurement> Held()
        {
            var held = new SortedDictionary<DateTime, DeviceMeasurement>();
            foreach (var file in Directory.EnumerateFiles(_folder, "*.ms"))
            {
                held[new DateTime(Convert.ToInt64(Path.GetFileNameWithoutExtension(file)))] = file.FileDeserializeAs<DeviceMeasurement>();
            }
            return held;
        }

        [Fact]
        public void DeviceDatasetsBecomeMeasurementFilesAndSynchronizingReadsOnlyNewerOnes()
        {
            using (var device = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                var first = Dataset(device, T0);
                Dataset(device, T0.AddMinutes(1));
                Dataset(device, T0.AddMinutes(2));

                var state = Read(device, All);
                var held = Held();
                Assert.Equal(new[] { T0, T0.AddMinutes(1), T0.AddMinutes(2) }, held.Keys);
                Assert.Equal(T0.AddMinutes(2), state.Time);
                // Whole after the repack: the pulse block is stored packed and reads back as the device sent it.
                var saved = held[T0];
                Assert.Contains(saved.Blocks, b => b.IsArchived);
                Assert.Equal(first.Select(b => b.Item1), saved.Blocks.Select(b => b.Type));
                Assert.Equal(first.Select(b => b.Item2), saved.Blocks.Select(b => b.GetData()));

                // The device measured again: synchronizing reads from the newest held, so only the new one comes.
                Dataset(device, T0.AddMinutes(3));
                state = Read(device, held.Keys.Last());
                Assert.Equal(T0.AddMinutes(3), Held().Keys.Last());
                Assert.Equal(4, Held().Count);
                Assert.True(state.GotResult && state.IsResultNew);

                // Nothing newer: no result, so ReadRange gives no time.
                state = Read(device, Held().Keys.Last());
                Assert.False(state.IsResultNew);
            }

            // An empty device gives nothing.
            using (var empty = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                var state = Read(empty, All);
                Assert.False(state.GotResult);
                Assert.Equal(4, Held().Count);
            }
        }

        [Fact]
        public void CorruptDatasetIsKeptOnTheDeviceOnCancelAndSavedEmptyOnOk()
        {
            using (var device = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                Dataset(device, T0);
                Dataset(device, T0.AddMinutes(1));
                Dataset(device, T0.AddMinutes(2));
                // The device lost the pulse block of the second dataset.
                device.Resources.TryRemove(Tuple.Create((ushort)4, (ushort)2, (ushort)1), out _);
                var answers = new Queue<ErrorHandlerAction>(new[] { ErrorHandlerAction.Cancel, ErrorHandlerAction.Continue });
                Function73Reader.ReadErrorHandler = () => answers.Dequeue();

                // Cancel: the download stops before it; what came before is kept.
                Read(device, All);
                Assert.Equal(new[] { T0 }, Held().Keys);

                // The next download starts after the newest held, so it asks again; OK declares it empty and goes on.
                Read(device, Held().Keys.Last());
                Assert.Empty(answers);
                var held = Held();
                Assert.Equal(new[] { T0, T0.AddMinutes(1), T0.AddMinutes(2) }, held.Keys);
                Assert.Empty(held[T0.AddMinutes(1)].Blocks);
                Assert.NotEmpty(held[T0.AddMinutes(2)].Blocks);
            }
        }
    }
}
