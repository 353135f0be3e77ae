/*
 * Extends AstroHandler for ASTROV3 devices. It changes how channels and averaging are configured
 * over Modbus, how raw words become decibel values, and how channel data is written to disk. A
 * static constructor converts the distance columns of two monitoring tables from int to DOUBLE.
 * SaveFile snapshots each channel's filtered temperature and reflectogram into a FileData and
 * hands it to Save on a background task. Save writes CSV files into a per-device temp folder, zips
 * them into the device's folder, and trims old archives through StartCleanup, one save at a time
 * under FileLock.
 */
using JalvaRel.Lora;
using JalvaRel.Data;
using Modbus.Device;
using Modbus.Message;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using MySql.Data.MySqlClient;
using System.Data;
using System.Data.Common;

using JalvaRel.Server.DB;
using JalvaRel.Server.ComplexSignals;
using Modbus.Utility;
using netExtensionLib.Asqr;

namespace JalvaRel.Server.CustomProtocols
{
    [HandlerDeviceType("ASTROV3", CustomProtocolHandlerType.Default)]
    public class AstroHandlerV3 : AstroHandler
    {
        public const string DEVICETYPEV3 = "ASTROV3";

        /// <summary>
        /// Runs before the type is first used. For distributed_monitoring and
        /// distributed_monitoring_extra it reads the distance column's type in the schema named by
        /// the connection string's Database. It alters the column to DOUBLE only while that type is
        /// still int, so later starts leave a converted column alone. Any failure, such as an
        /// unreachable database, is swallowed so the type still loads.
        /// </summary>
        static AstroHandlerV3()
        {
            try
            {
                using (var conn = new MySqlConnection(SqlCommands.ConnectionString))
                {
                    conn.Open();
                    var builder = new MySqlConnectionStringBuilder(SqlCommands.ConnectionString);
                    using (var command = new MySqlCommand("SELECT distinct(DATA_TYPE) FROM INFORMATION_SCHEMA.COLUMNS " +
                        " WHERE table_name = 'distributed_monitoring' AND COLUMN_NAME = 'distance' and table_schema=@schema  LIMIT 1;", conn))
                    {
                        command.Parameters.AddWithValue("@schema", builder.Database);
                        var type = command.ExecuteScalar() as string;
                        if (type != null && type.ToLowerInvariant() == "int")
                        {
                            using (var com = new MySqlCommand("ALTER TABLE `distributed_monitoring`  CHANGE COLUMN `distance` `distance` DOUBLE NOT NULL DEFAULT 0 AFTER `id_segment`;", conn))
                            {
                                com.ExecuteNonQuery();
                            }
                        }
                    }
                    using (var command = new MySqlCommand("SELECT distinct(DATA_TYPE) FROM INFORMATION_SCHEMA.COLUMNS " +
                        " WHERE table_name = 'distributed_monitoring_extra' AND COLUMN_NAME = 'distance' and table_schema=@schema  LIMIT 1;", conn))
                    {
                        command.Parameters.AddWithValue("@schema", builder.Database);
                        var type = command.ExecuteScalar() as string;
                        if (type != null && type.ToLowerInvariant() == "int")
                        {
                            using (var com = new MySqlCommand("ALTER TABLE `distributed_monitoring_extra`  CHANGE COLUMN `distance` `distance` DOUBLE NOT NULL DEFAULT 0 AFTER `id_segment`;", conn))
                            {
                                com.ExecuteNonQuery();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// The task state passed to Save; its per-channel lists are new lists built by Filter, not
        /// the device's own lists.
        /// </summary>
        class FileData
        {
            public AstroDevice Device { get; set; }

            public Dictionary<uint, List<DB.DistValue>> Temperature { get; } = new Dictionary<uint, List<DB.DistValue>>();

            public Dictionary<uint, List<DB.DistValue>> Rfm { get; } = new Dictionary<uint, List<DB.DistValue>>();
        }

        /// <summary>
        /// Every Save of this handler instance takes this lock, so two saves never clear or zip a
        /// temp folder at the same time.
        /// </summary>
        private object FileLock { get; } = new object();

        public override string DeviceType
        {
            get { return DEVICETYPEV3; }
        }

        /// <summary>
        /// The coil count is holding register 2 plus one, and channel n maps to coil n + 1. For
        /// example, register 2 reading 4 gives 5 coils, and channels {0, 2} give the pattern
        /// F,T,F,T,F. Coils are rewritten only when that pattern differs from what the device
        /// reports. The averages (the override if given, else GetNumberOfAverages) go to register
        /// 1, and then coil 0 is set true. A channel index at or above the register value throws on
        /// the array, and the exception is logged.
        /// </summary>
        protected override void CheckChannelsEnabledChannel(Modbus.Device.ModbusMaster master, AstroDevice device, uint[] channels, uint? overrideAverages)
        {
            try
            {
                LogMessage(string.Format("Setting enabled channels (device: {0})", device.Info));
                uint averages = GetNumberOfAverages(device);
                if (overrideAverages.HasValue)
                {
                    averages = overrideAverages.Value;
                }
                var channelConvert = master.ReadHoldingRegisters(device.Info.Address, 2, 1);
                if (channelConvert == null || channelConvert.Length == 0)
                {
                    return;
                }
                var cnt = (ushort)(channelConvert[0] + 1);
                var coils = new bool[cnt];
                var result = master.ReadCoils(device.Info.Address, 0, cnt);
                if (result.Length < cnt)
                {
                    return;
                }
                foreach (var channel in channels)
                {
                    coils[channel + 1] = true;
                }
                if (!coils.SequenceEqual(result))
                {
                    master.WriteMultipleCoils(device.Info.Address, 0, coils);
                }
                master.WriteSingleRegister(device.Info.Address, 1, (ushort)averages);
                master.WriteSingleCoil(device.Info.Address, 0, true);
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
            }
        }

        /// <summary>
        /// Reads the signed word as unsigned and returns 5·log10(raw/16383 − 2). For example, word
        /// −1 becomes 65535, 65535/16383 − 2 ≈ 2.00024, which gives about 1.505.
        /// </summary>
        protected override double GetDB(short value)
        {
            var dist = BitConverter.ToUInt16(BitConverter.GetBytes(value), 0);
            return 5 * Math.Log10(dist / 16383.0 - 2.0);
        }

        /// <summary>
        /// Sorts by distance, drops NaN values, and keeps only the first value seen at each
        /// distance; null input returns an empty list.
        /// </summary>
        private static List<DB.DistValue> Filter(List<DB.DistValue> values)
        {
            var scaled = new Dictionary<double, DB.DistValue>();
            if (values == null)
            {
                return scaled.Values.ToList();
            }
            foreach (var v in values.OrderBy(i => i.Distance).ToArray())
            {
                if (!double.IsNaN(v.Value) && !scaled.ContainsKey(v.Distance))
                {
                    scaled.Add(v.Distance, v);
                }
            }
            return scaled.Values.ToList();
        }

        /// <summary>
        /// Returns silently when the configured save directory is missing. Save is queued without
        /// waiting, so only errors from building the snapshot are logged here.
        /// </summary>
        protected override void SaveFile(AstroDevice device)
        {
            try
            {
                if (!Directory.Exists(ServerVariables.Factory.SaveTemperatureInfoPath))
                {
                    return;
                }
                var data = new FileData()
                {
                    Device = device
                };
                foreach (var ch in device.ChannelData)
                {
                    if (!data.Temperature.ContainsKey(ch.Key))
                    {
                        data.Temperature.Add(ch.Key, Filter(ch.Value.Temperature));
                    }
                    if (!data.Rfm.ContainsKey(ch.Key))
                    {
                        data.Rfm.Add(ch.Key, Filter(ch.Value.Reflectogram));
                    }
                }

                Task.Factory.StartNew(Save, data);
            }
            catch(Exception e)
            {
                OutDebugMessage(e);
            }
        }

        /// <summary>
        /// Builds a 14-digit yyyyMMddHHmmss stamp, the pattern TryParseName parses back when
        /// ordering archives for cleanup.
        /// </summary>
        public static string GetDatFileName(DateTime value)
        {
            return string.Format("{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}",
                value.Year,
                value.Month,
                value.Day,
                value.Hour,
                value.Minute,
                value.Second);
        }

        void Save(object state)
        {
            lock (FileLock)
            {
                try
                {
                    // Anything other than a FileData is ignored.
                    if (state is FileData data)
                    {
                        var path = ServerVariables.Factory.SaveTemperatureInfoPath;
                        string devicePath, csvPath, zip;
                        var id = data.Device.Info.UniqueId;
                        devicePath = Path.Combine(path, id.ToString());
                        if (!Directory.Exists(devicePath))
                        {
                            Directory.CreateDirectory(devicePath);
                        }
                        // The temp folder is per device and is cleared before use, so CSV files
                        // left by an earlier failed run are not zipped again.
                        csvPath = Path.Combine(Path.GetTempPath(), $"dts-dist-csv-{data.Device.Info.UniqueId}");
                        if (!Directory.Exists(csvPath))
                        {
                            Directory.CreateDirectory(csvPath);
                        }
                        ClearPath(csvPath);
                        // Channels left empty after filtering get no CSV; T- files hold
                        // temperature and R- files the reflectogram.
                        foreach (var ch in data.Temperature)
                        {
                            if (ch.Value.Count > 0)
                            {
                                File.WriteAllText(Path.Combine(csvPath, $"T-{data.Device.Info.UniqueId}-{ch.Key}-{GetDatFileName(DateTime.Now)}.csv"), GetCsv(ch.Value));
                            }
                        }
                        foreach (var ch in data.Rfm)
                        {
                            if (ch.Value.Count > 0)
                            {
                                File.WriteAllText(Path.Combine(csvPath, $"R-{data.Device.Info.UniqueId}-{ch.Key}-{GetDatFileName(DateTime.Now)}.csv"), GetCsv(ch.Value));
                            }
                        }
                        zip = Path.Combine(devicePath, $"D-{data.Device.Info.UniqueId}-{GetDatFileName(DateTime.Now)}.zip");
                        ZipFile.CreateFromDirectory(csvPath, zip);
                        ClearPath(csvPath);
                        // Runs after the new zip exists, so that zip counts toward the file limit.
                        StartCleanup(devicePath);
                    }
                }
                catch (Exception e)
                {
                    OutDebugMessage(e);
                }
            }
        }

        private void ClearPath(string path)
        {
            foreach(var file in Directory.GetFiles(path))
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
        }

        /// <summary>
        /// Takes the text after the last '-' of the name, so D-&lt;id&gt;-&lt;stamp&gt;.zip yields
        /// its stamp. A stamp that does not match yyyyMMddHHmmss returns false with MinValue.
        /// </summary>
        static bool TryParseName(string path, out DateTime time)
        {
            time = DateTime.MinValue;
            try
            {
                var tmp = Path.GetFileNameWithoutExtension(path).Trim().Split('-').LastOrDefault();
                time = DateTime.ParseExact(tmp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes the oldest stamped zips until no more than SaveTemperatureInfoMaxFiles remain;
        /// with a limit of 3 and 5 archives, the two oldest go. Zips whose names cannot be parsed
        /// are neither counted nor removed, and any error ends the cleanup silently.
        /// </summary>
        private void StartCleanup(string path)
        {
            try
            {
                var files = new List<KeyValuePair<string, DateTime>>();
                foreach (var file in Directory.EnumerateFiles(path, "*.zip", SearchOption.TopDirectoryOnly))
                {
                    if (TryParseName(file, out var fileTime))
                    {
                        files.Add(new KeyValuePair<string, DateTime>(file, fileTime));
                    }
                }
                foreach (var file in files.OrderBy(f => f.Value).ToArray())
                {
                    if (files.Count <= ServerVariables.Factory.SaveTemperatureInfoMaxFiles)
                    {
                        break;
                    }
                    File.Delete(file.Key);
                    files.RemoveAt(0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one "distance;value" line per point, with the value rounded to two decimals and
        /// no header row.
        /// </summary>
        private string GetCsv(List<DB.DistValue> values)
        {
            var sb = new StringBuilder();
            foreach(var v in values)
            {
                sb.AppendLine($"{v.Distance};{Math.Round(v.Value, 2)}");
            }
            return sb.ToString();
        }
    }
}
