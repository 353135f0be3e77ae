using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using JalvaRel.Server.ExpertKernelInterop;
using JalvaRel.Server.PostProcessors;
using JalvaRel.Server.Tests;
using ModbusDevice;
using MySql.Data.MySqlClient;
using netExtensionLib.Xml;
using Privilix.Portable.DataModel;
using Privilix.Portable.Export;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// Privilix server export and import (exportToPrivilix_Click → PrivilixExportWindow, importFromPrivilix_Click →
    /// PrivilixImportWindow): the windows' work outside the window, called in their order with their arguments.
    /// </summary>
    public class PrivilixServerTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "privilix-server-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_directory))
                Directory.Delete(_directory, true);
        }

        [Theory]
        // GIS-DM: one LZMA row (type 3) a dataset, its pulse blocks repacked; PDAnalyzer3: one row a block.
        [InlineData("GIS-DM")]
        [InlineData("PDAnalyzer3")]
        public void FolderIsExportedIntoTheServerDatabaseAndImportedBackIntoAFolder(string deviceType)
        {
            using (var db = ServerDevice(deviceType))
            {
                var times = new[] { new DateTime(2025, 11, 30, 22, 10, 5), new DateTime(2025, 12, 1, 9, 0, 7) };
                var pulses = times.Select((t, m) => Enumerable.Range(0, 40).Select(i => Tuple.Create(i % 2, 4.3 * i, -50f + i + m)).ToList()).ToList();
                var measurements = times.Select((t, m) => new DeviceMeasurement { Time = t, DeviceType = deviceType }).ToList();
                for (var m = 0; m < times.Length; m++)
                {
                    measurements[m].Blocks.AddRange(PdDatasets.Blocks(deviceType, 3001, times[m], pulses[m])
                        .Select(b => new DeviceMeasurement.Block { Type = b.Item1, Data = b.Item2 }));
                    // As a downloaded measurement is kept: its pulse blocks (over 1 KB) zlib-packed.
                    measurements[m].Repack();
                }

                Export(db.ConnectionString, Folder("bay 1", measurements), new GISDMExportHandler(), 7);

                Assert.Equal(times, Rows(db.ConnectionString).Select(r => (DateTime)r["savetime"]).Distinct());
                // The second measurement's equal values are skipped by the server's change filter.
                Assert.Equal(25.0, Convert.ToDouble(db.Scalar($"select value from dat_measures where id_item = 1 and savetime = '{times[0]:yyyy-MM-dd HH:mm:ss}'")));
                Assert.Equal(40.0, Convert.ToDouble(db.Scalar($"select value from dat_measures where id_item = 2 and savetime = '{times[0]:yyyy-MM-dd HH:mm:ss}'")));

                var files = Measurements(Import(db.ConnectionString, deviceType)).ToList();
                Assert.Equal(times, files.Select(f => f.Item1));
                foreach (var file in files)
                {
                    Assert.Equal(file.Item1, file.Item2.Time);
                    var signals = DefaultHandlers.Items.GetSignals(deviceType, file.Item2.Blocks);
                    Assert.Equal(pulses[Array.IndexOf(times, file.Item1)].Select(p => p.Item3), signals.SelectMany(c => c).OrderBy(p => p.TimeOfArrival).Select(p => (float)p.ActualAmplitude));
                }
            }
        }

        [Fact]
        public void MeasurementWithAnUnreadableHeaderIsExportedAsItIsWithoutValues()
        {
            using (var db = ServerDevice("GIS-DM"))
            {
                var measurement = new DeviceMeasurement { Time = new DateTime(2025, 11, 30, 22, 10, 5), DeviceType = "GIS-DM" };
                measurement.Blocks.Add(new DeviceMeasurement.Block { Type = 0, Data = new byte[] { 1, 2, 3 } });

                Export(db.ConnectionString, Folder("bay 1", new[] { measurement }), new GISDMExportHandler(), 7);

                Assert.Equal(0L, Convert.ToInt64(db.Scalar("select count(*) from dat_measures")));
                var back = Measurements(Import(db.ConnectionString, "GIS-DM")).Single();
                Assert.Equal(measurement.Time, back.Item1);
                Assert.Equal(new byte[] { 1, 2, 3 }, back.Item2.Blocks.Single().GetData());
            }
        }

        /// <summary>
        /// A server database with one device of the type (id 7, on an object), whose signals are the transformer
        /// temperature 0 and the humidity that the export handler reads from a measurement's header.
        /// </summary>
        private static ServerDatabase ServerDevice(string deviceType)
        {
            var db = new ServerDatabase();
            db.Execute("insert into dic_object (id_object, s_name) values (1, 'substation')");
            db.Execute($"insert into dat_device (id_device, id_object, s_type, s_name, unique_number) values (7, 1, '{deviceType}', 'bay 1', 3001)");
            db.Execute("insert into dic_group (id_group, s_name, type) values (1, 'portable', 'Current')");
            db.Execute("insert into dat_device_group (id_device, id_group) values (7, 1)");
            db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (1, 1, 5951, 'u_i16'), (2, 1, 5958, 'u_i16')");
            // A server's database: its start has made the side tables.
            SqlCommands.ConnectionString = db.ConnectionString;
            MainMonitoringServer.CheckDbTables();
            // The server's last values are kept per process: none from another test's database.
            ValueCache.Instance.ClearAll();
            return db;
        }

        /// <summary>A folder of the working directory holding the measurements as DeviceFolder.SaveMeasurement writes them.</summary>
        private string Folder(string name, IEnumerable<DeviceMeasurement> measurements)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_directory, name)).FullName;
            foreach (var measurement in measurements)
                measurement.FileSerializeAs(Path.Combine(folder, measurement.GetFileName()));
            return folder;
        }

        /// <summary>
        /// PrivilixExportWindow.ExportAsync for one server device: storage and expert kernel on the database, then each
        /// measurement of the folder through the function-73 post-processor and the export handler's values (the handler
        /// that ExportHandlerCollection.GetHandler gives the folder's device type).
        /// </summary>
        private static void Export(string connectionString, string folder, IExportHandler handler, uint id)
        {
            SqlCommands.ConnectionString = connectionString;
            JalvaRel.Server.Diagnostic.SqlCommands.ConnectionString = connectionString;
            DataStorageService.Current = null;
            DataStorageService.Init(() => new DataStorageMySql());
            ExpertKernelWrapper.Reinit();
            DataStorageService.Current.ResetAlarmList();
            var deviceInfo = SqlCommands.GetSingleDevice(id, SqlCommands.RegisterQueryMode.NoValues);
            var itemProcessor = new BaseItemProcessor();
            ServerVariables.Factory.Use7zip = true;
            ServerVariables.Factory.OptimizeDatasetSize = true;
            var f73 = new F73PostProcessor();
            foreach (var item in Measurements(folder))
            {
                deviceInfo.DropValues();
                deviceInfo.Savetime = item.Item1;
                var measurement = item.Item2;
                var result = new Function73ResultBlocks { Time = item.Item1 };
                foreach (var block in measurement.Blocks)
                    result.Blocks.Add(new F73Block(block.Data, block.Type, block.IsArchived));
                f73.Execute(result, deviceInfo);
                var values = handler.GetValues(measurement);
                foreach (var pair in deviceInfo.Registers.Join(values.Main, a => a.Address, b => (ushort)b.Key, (a, b) => (a, b)))
                {
                    pair.a.Value = pair.b.Value;
                    pair.a.CustomTimestamp = result.Time;
                }
                itemProcessor.Execute(deviceInfo, false);
                ExpertKernelWrapper.Factory.ProcessFlow(deviceInfo.Registers.OfType<ISignalValueAddress>().ToList(), deviceInfo, item.Item1, true, true, itemProcessor);
            }
        }

        /// <summary>
        /// PrivilixImportWindow.Import's reading side: the device's dat_signals rows, one measurement file a save time,
        /// a packed row (type 3) of the GIS-DM family split into its blocks.
        /// </summary>
        private string Import(string connectionString, string deviceType)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_directory, "imported")).FullName;
            var blocksCompacted = new[] { "GIS-DM", "CDR", "PDAnalyzer", "MDR" }.Contains(deviceType);
            foreach (var group in Rows(connectionString).GroupBy(r => Convert.ToDateTime(r["savetime"])))
            {
                var measurement = new DeviceMeasurement { DeviceType = deviceType, Time = group.Key };
                foreach (var row in group)
                {
                    var type = Convert.ToInt32(row["type"]);
                    if (type == 3 && blocksCompacted)
                        measurement.Blocks.AddRange(BlockCompressor.GetBlocks(row["value"] as byte[])
                            .Select(b => new DeviceMeasurement.Block { Data = b.Data, IsArchived = b.IsArchived, Type = b.Type }));
                    else
                        measurement.Blocks.Add(new DeviceMeasurement.Block { Data = row["value"] as byte[], IsArchived = Convert.ToInt32(row["archived"]) > 0, Type = type });
                }
                measurement.Repack();
                measurement.FileSerializeAs(Path.Combine(folder, measurement.GetFileName()));
            }
            return folder;
        }

        /// <summary>
        /// A folder's measurements by time: its "ticks.ms" files as DeviceFolder lists them (MeasureInfo) and
        /// DeviceMeasurement.LoadUnlocked reads them (DeviceFolder and MeasureInfo hold WPF-typed fields and do not load under Mono).
        /// </summary>
        private static IEnumerable<Tuple<DateTime, DeviceMeasurement>> Measurements(string folder)
        {
            return Directory.EnumerateFiles(folder, "*.ms")
                .Select(f => Tuple.Create(new DateTime(Convert.ToInt64(Path.GetFileNameWithoutExtension(f))), SerializationExtension.FileDeserializeAs<DeviceMeasurement>(f)))
                .OrderBy(m => m.Item1);
        }

        /// <summary>The import's read of the device's datasets (all of its history).</summary>
        private static List<DataRow> Rows(string connectionString)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand("select * from dat_signals where (id_device=@device) and (savetime>@min) and (savetime<=@max) order by savetime,id_signal", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@device", 7);
                command.Parameters.AddWithValue("@min", new DateTime(2000, 1, 1));
                command.Parameters.AddWithValue("@max", DateTime.Now.AddDays(365));
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                    table.Load(reader);
                return table.Rows.Cast<DataRow>().ToList();
            }
        }
    }
}
