/*
 * Reads event logs from field devices over Modbus, at most once an hour per device, and merges the
 * new entries into the log stored in the database. DeviceLogManager picks a provider by exact
 * device type string and keeps one context per device, keyed by UniqueId, that holds the last read
 * time. It lends the device and master to the context only for one read. Both providers derive
 * from BaseLogProvider, which supplies an ASCII query helper, time formatting and register-to-byte
 * conversion. Each provider reads version and serial strings, then walks entries by writing an
 * index register and reading back a block that it deserializes into a record struct.
 */
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Server.DB;
using Modbus.Device;
using Modbus.Extensions.StandardRegisters;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalvaRel.Server.DeviceLog
{
    public static class DeviceLogManager
    {
        /// <summary>
        /// Get returns the first match in this order, so a type listed by both providers would
        /// resolve to GisDmLogProvider.
        /// </summary>
        private static IDeviceLogProvider[] Providers { get; } = new IDeviceLogProvider[]
        {
            new GisDmLogProvider(),
            new CDMLogProvider()
        };
        /// <summary>
        /// Keyed by device UniqueId; nothing in this class removes entries, so each device's
        /// LastReadTime lasts for the life of the process.
        /// </summary>
        private static ConcurrentDictionary<long, DeviceLogProviderContext> DeviceContext { get; } = new ConcurrentDictionary<long, DeviceLogProviderContext>();
        private static TimeSpan Interval { get; } = TimeSpan.FromHours(1);

        /// <summary>
        /// Linear scan with exact, case-sensitive string comparison; returns null when no provider
        /// lists the type, including for a null type.
        /// </summary>
        internal static IDeviceLogProvider Get(string deviceType)
        {
            for (int i = 0; i < Providers.Length; i++)
            {
                for (int j = 0; j < Providers[i].SupportedDeviceTypes.Length; j++)
                {
                    if (Providers[i].SupportedDeviceTypes[j] == deviceType)
                    {
                        return Providers[i];
                    }
                }
            }

            return null;
        }

        public static bool DeviceTypeSupported(string deviceType)
        {
            return Get(deviceType) != null;
        }

        /// <summary>
        /// Unsupported types and calls within an hour of the last read return without touching the
        /// device. Otherwise the fresh log is appended to the stored one, which is written back
        /// only if Append reports a change.
        /// </summary>
        public static void ReadLogAndSave(DeviceInfo device, ModbusMaster master)
        {
            try
            {
                IDeviceLogProvider provider = Get(device.Type);
                if (provider == null)
                {
                    return;
                }

                DeviceLogProviderContext context;
                if (!DeviceContext.TryGetValue(device.UniqueId, out context))
                {
                    context = new DeviceLogProviderContext();
                    DeviceContext.TryAdd(device.UniqueId, context);
                }

                DateTime now = DateTime.Now;
                // LastReadTime starts at DateTime.MinValue, so the first call always reads. For
                // example, a read at 10:00 blocks a call at 10:59 and allows one at 11:00.
                if (now - context.LastReadTime < Interval)
                {
                    return;
                }

                try
                {
                    // The time is stamped before the read, so a read that throws still waits a
                    // full interval before the next attempt.
                    context.LastReadTime = now;
                    context.Device = device;
                    context.Master = master;
                    InternalDeviceLog log = provider.ReadLog(context);
                    // A missing or empty result leaves the stored log untouched.
                    if (log == null || log.Entries.Count == 0)
                    {
                        return;
                    }

                    InternalDeviceLog oldLog = SqlCommands.ReadDeviceLog(device.Id);
                    if (oldLog.Append(log))
                    {
                        SqlCommands.WriteDeviceLog(oldLog, device.Id);
                    }
                }
                finally
                {
                    // Clears the references so the shared context does not hold the device or
                    // master between reads.
                    context.Device = null;
                    context.Master = null;
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged against the device's UniqueId and not rethrown; if
                // ServerLog.Instance is null, nothing is logged.
                ServerLog.Instance?.Write("Device log: " + ex.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }
    }

    internal abstract class BaseLogProvider : IDeviceLogProvider
    {
        public abstract string[] SupportedDeviceTypes { get; }
        public abstract InternalDeviceLog ReadLog(DeviceLogProviderContext context);

        /// <summary>
        /// Sends the query as ASCII through the Modbus user string function and decodes the reply
        /// as ASCII; returns an empty string when there is no response or no data.
        /// </summary>
        protected static string F71(byte address, ModbusMaster master, string query)
        {
            Modbus.Message.UserStrFunctionData resp = master.UserStrFunctionCode(address, Encoding.ASCII.GetBytes(query));
            if (resp != null && resp.CustomDataArray != null)
            {
                return Encoding.ASCII.GetString(resp.CustomDataArray.ToArray());
            }

            return string.Empty;
        }

        /// <summary>
        /// Null stays null; otherwise formats as year-month-day and 24-hour time with seconds,
        /// independent of the server culture.
        /// </summary>
        protected string GetTimeString(DateTime? time)
        {
            if (!time.HasValue)
            {
                return null;
            }

            return time.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Emits each register in BitConverter's machine order, so on a little-endian host 0x1234
        /// becomes 0x34, 0x12; the output is twice as long as the input.
        /// </summary>
        protected virtual byte[] Invert(ushort[] source)
        {
            var bytes = new System.Collections.Generic.List<byte>();

            for (int i = 0; i < source.Length; i++)
            {
                var raw = BitConverter.GetBytes(source[i]);
                bytes.Add(raw[0]);
                bytes.Add(raw[1]);
            }

            return bytes.ToArray();
        }
    }

    internal class CDMLogProvider : BaseLogProvider
    {
        public override string[] SupportedDeviceTypes { get; } = new string[] { "CDM-6/15/30/45" };
        public override InternalDeviceLog ReadLog(DeviceLogProviderContext context)
        {
            string version = F71(context.Device.Address, context.Master, "VER ?;");
            string serial = F71(context.Device.Address, context.Master, "SERIAL ?;");

            // The single register read here is used as the entry count; entries 1 through that
            // count are fetched, and none are fetched if it is 0.
            var changedHandler = context.Master.ReadHoldingRegisters(context.Device.Address, 1718, 1);

            InternalDeviceLog log = new InternalDeviceLog() { Type = context.Device.Type, Version = version, Serial = serial };
            for (int id = 1; id <= changedHandler[0]; id++)
            {
                context.Master.WriteSingleRegister(context.Device.Address, 1717, (ushort)id);
                // Reads Size/2+1 registers, which covers Size bytes even when Size is odd: Size 11
                // gives 6 registers, or 12 bytes.
                var logRaw = context.Master.ReadHoldingRegisters(context.Device.Address, 1800, (ushort)(stCdmLog.Size / 2 + 1));
                stCdmLog data = Invert(logRaw).Deserialize<stCdmLog>();
                // Id is the loop index, not a value from the record; null times stay null through
                // GetTimeString.
                DeviceLogEntry entry = new DeviceLogEntry() { Id = id, Time = GetTimeString(data.TimeFirst), LastTime = GetTimeString(data.TimeLast), Repeat = (int)data.EventCount, Code = data.Code };
                
                string desc;
                if (stCdmLog.ErrorCodes.TryGetValue(data.Code, out desc))
                {
                    entry.Desc = desc;
                }

                log.Entries.Add(entry);
            }

            return log;
        }
    }

    internal class GisDmLogProvider: BaseLogProvider
    {
        public override string[] SupportedDeviceTypes { get; } = new string[] { "GIS-DM", "PDAnalyzer", "PDAnalyzer3", "PD72", "PD61", "MDR", "CDR" };
        
        /// <summary>
        /// Virtual so a subclass can look codes up in another table; entries with unknown codes
        /// keep no description.
        /// </summary>
        protected virtual bool GetErrorCodeDescription(ushort code, out string description)
        {
            return stLogData.ErrorCodes.TryGetValue(code, out description);
        }

        /// <summary>
        /// Emits the high byte first on a little-endian host, so 0x1234 becomes 0x12, 0x34, the
        /// reverse of the base order.
        /// </summary>
        protected override byte[] Invert(ushort[] source)
        {
            var bytes = new System.Collections.Generic.List<byte>();

            for (int i = 0; i < source.Length; i++)
            {
                var raw = BitConverter.GetBytes(source[i]);
                bytes.Add(raw[1]);
                bytes.Add(raw[0]);
            }

            return bytes.ToArray();
        }

        public override InternalDeviceLog ReadLog(DeviceLogProviderContext context)
        {
            string version = F71(context.Device.Address, context.Master, "VER ?;");
            string serial = F71(context.Device.Address, context.Master, "SERIAL ?;");

            // Прочитать лог Modbus-ом.
            DateTime start = new DateTime(2015, 1, 1);
            // Writes seven registers from 50000: the month, day, year, hour, minute and second of
            // the fixed start, then 1.
            context.Master.WriteMultipleRegisters(context.Device.Address, 50000, new ushort[7] { (ushort)start.Month, (ushort)start.Day, (ushort)start.Year, (ushort)start.Hour, (ushort)start.Minute, (ushort)start.Second, 1 });

            ushort[] logState = null;
            bool hasLog = false;
            // Polls up to 300 times with 100 ms pauses, about 30 seconds plus bus time, until the
            // first state register reads 2. If it never does, the log has no entries and the
            // manager discards it.
            for (int i = 0; i < 300; i++)
            {
                logState = context.Master.ReadHoldingRegisters(context.Device.Address, 50006, 3);
                if (logState.Length > 0 && logState[0] == 2)
                {
                    hasLog = true;
                    break;
                }

                System.Threading.Thread.Sleep(100);
            }

            InternalDeviceLog log = new InternalDeviceLog() { Type = context.Device.Type, Version = version, Serial = serial };
            if (hasLog)
            {
                // Inclusive range taken from the second and third state registers; a first index
                // above the last yields no entries. Here Id comes from the record's LogID.
                for (int id = logState[1]; id <= logState[2]; id++)
                {
                    context.Master.WriteSingleRegister(context.Device.Address, 50009, (ushort)id);
                    var logRaw = context.Master.ReadHoldingRegisters(context.Device.Address, 50011, (ushort)(stLogData.Size / 2 + 1));
                    stLogData data = Invert(logRaw).Deserialize<stLogData>();
                    DeviceLogEntry entry = new DeviceLogEntry() { Id = (int)data.LogID, Time = data.Time, LastTime = data.LastTime, Repeat = (int)data.RepeatCnt, Code = data.LogCode };
                    string desc;
                    if (GetErrorCodeDescription(data.LogCode, out desc))
                    {
                        entry.Desc = desc;
                    }

                    log.Entries.Add(entry);
                }
            }

            return log;
        }
    }

    /// <summary>
    /// Per-device state; Device and Master are set only for the duration of one ReadLog call.
    /// </summary>
    internal class DeviceLogProviderContext
    {
        public DateTime LastReadTime { get; set; } = DateTime.MinValue;
        public DeviceInfo Device { get; set; }
        public ModbusMaster Master { get; set; }
    }
}
