/*
 * Checks that starting the server reads the internal event logs of a CDM and a GIS-DM device into
 * dat_device_log. Register and text replies are seeded on two loopback devices, and a timer plays
 * the GIS-DM's ready handshake. Each stored blob is parsed with InternalDeviceLog.FromByteArray
 * and compared field by field.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class DeviceLogTests
    {
        /// <summary>
        /// Polls every 250 ms for up to 40 s. The type pattern skips both a missing row and a NULL
        /// column, and null is returned on timeout.
        /// </summary>
        static byte[] WaitForLog(ServerDatabase db, long device)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(40))
            {
                if (db.Scalar($"select data from dat_device_log where id_device = {device}") is byte[] data)
                    return data;
                Thread.Sleep(250);
            }
            return null;
        }

        [Fact]
        public void StartReadsCdmAndGisDmLogsIntoDatDeviceLog()
        {
            using (var db = new ServerDatabase())
            using (var cdm = new StandInDevice(0, false, 1, "CDM-6/15/30/45"))
            using (var gis = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                // CDM: two entries (register 1718), each read from 1800 after its index is written to 1717; low word first.
                cdm.Texts["VER"] = "VER 2.1;";
                cdm.Texts["SERIAL"] = "SERIAL 77;";
                cdm.DataStore.HoldingRegisters[1719] = 2;
                // Taking the low word first, 1801 and 1802 join to 0x5F5E1000 seconds, the
                // asserted entry time; 1805 gives the repeat 3 and 1807 the code 7. The registers
                // do not change with the index written, so both entries read the same, and the
                // second one is checked.
                foreach (var (i, v) in new[] { (1801, 0x1000), (1802, 0x5F5E), (1805, 3), (1807, 7) })
                    cdm.DataStore.HoldingRegisters[i] = (ushort)v;
                // GIS-DM: entries 5..5, each from 50011, high byte first in each register.
                gis.Texts["SERIAL"] = "SERIAL 9;";
                // The first and last entry index are both 5, so exactly one entry is read.
                gis.DataStore.HoldingRegisters[50008] = 5;
                gis.DataStore.HoldingRegisters[50009] = 5;
                // The single-byte fields sit in the high byte, so 0x0400 gives the repeat 4 and
                // 0x0C00 the code 12.
                foreach (var (i, v) in new[] { (50012, 0x0500), (50014, 0x0010), (50015, 0x5E5F), (50018, 0x0400), (50020, 0x0C00) })
                    gis.DataStore.HoldingRegisters[i] = (ushort)v;
                // The device gets its log ready (50006: 1 → 2) after the request written from 50000.
                using (new Timer(_ => { if (gis.DataStore.HoldingRegisters[50007] == 1) gis.DataStore.HoldingRegisters[50007] = 2; }, null, 0, 20))
                {
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values " +
                           "(1, 'CDM-6/15/30/45', 'cdm', 1, 1, 1001, 1), (2, 'GIS-DM', 'gis', 1, 1, 1002, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (1, 2, '127.0.0.1'), (1, 3, '{cdm.Port}'), " +
                           $"(1, 19, 'MODBUS TCP'), (2, 2, '127.0.0.1'), (2, 3, '{gis.Port}'), (2, 19, 'MODBUS TCP')");

                using (var server = new MainMonitoringServer(db.ConnectionString))
                {
                    server.Start();
                    var cdmLog = InternalDeviceLog.FromByteArray(WaitForLog(db, 1));
                    Assert.Equal("VER 2.1;", cdmLog.Version);
                    Assert.Equal("SERIAL 77;", cdmLog.Serial);
                    Assert.Equal(2, cdmLog.Entries.Count);
                    Assert.Equal("2020-09-13 12:26:40", cdmLog.Entries[1].Time);
                    Assert.Null(cdmLog.Entries[1].LastTime);
                    Assert.Equal(3, cdmLog.Entries[1].Repeat);
                    Assert.Equal(7, cdmLog.Entries[1].Code);

                    var gisLog = InternalDeviceLog.FromByteArray(WaitForLog(db, 2));
                    Assert.Equal("GIS-DM", gisLog.Type);
                    var entry = Assert.Single(gisLog.Entries);
                    Assert.Equal(5, entry.Id);
                    Assert.Equal("2020-09-13 12:26:40", entry.Time);
                    Assert.Equal(4, entry.Repeat);
                    Assert.Equal(12, entry.Code);
                }
                }
            }
        }
    }
}
