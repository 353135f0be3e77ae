/*
 * Holds the shared helpers for GIS-DM-type readers: a bit test, a virtual decoder for the GPS
 * status word, and satellite reading. GetSateliteInfo opens one Modbus master and reads a GLONASS
 * block and then a GPS block through ReadGroup. ReadGroup reads 73 holding registers per block:
 * register 0 is the used-satellite count, and 16 four-register records start at offset 9.
 */
using JalvaRel.IO;
using Privilix.Portable.Battery;
using Modbus.Device;
using System;
using System.Linq;
using System.Text;

namespace Privilix.Portable.Battery
{
    public class BaseGisDmBatteryReader
    {
        /// <summary>
        /// Example: b = 0x0022 and bitNumber 5 gives 0x0022 &amp; 0x0020, which is non-zero, so the
        /// result is true.
        /// </summary>
        protected static bool GetBit(ushort b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }

        protected virtual void GetGpsEnabled(ushort value, ref DeviceComplexInfo info)
        {
            info.IsGPSEnabled = GetBit(value, 0);
            // Support needs both bit 1 and bit 5; for example, value 0x0003 gives IsGPSEnabled
            // true and IsGPSSupported false.
            info.IsGPSSupported = GetBit(value, 1) && GetBit(value, 5);
        }



        public SateliteInfo GetSateliteInfo(IDeviceConnection connection)
        {
            var value = new SateliteInfo();
            using (var master = connection.ValdConnection.CreateModbusMaster())
            {

                ushort glo = 51083;
                // Each group is added before it is read, so if a read throws, the groups already
                // added stay in the result.
                var gr = new SateliteGroup { Group = SateliteGroupType.GLONASS };
                value.Groups.Add(gr);
                ReadGroup(connection, master, gr, glo);

                ushort gps = 51010;
                var gr1 = new SateliteGroup { Group = SateliteGroupType.GPS };
                value.Groups.Add(gr1);
                ReadGroup(connection, master, gr1, gps);


            }
            return value;
        }

        private static void ReadGroup(IDeviceConnection connection, ModbusMaster master, SateliteGroup group, ushort start)
        {

            // 73 registers is enough for the last record: with i = 15, the packed word sits at 9 +
            // 3 + 60 = 72.
            var ests = master.ReadHoldingRegisters(connection.ValdConnection.ModbusAddress, start, 73);

            if (ests.Length == 0) return;

            group.UsedSatelites = ests[0];

            for (int i = 0; i < 16; i++)
            {
                int stp = 9;
                var sat = new Satelite();
                // Record i starts at 9 + 4i; for i = 2, the Id is at 17, Elevation at 18, Azimuth
                // at 19 and the packed word at 20.
                sat.Id = ests[stp + 4 * i];
                // Empty slots (Id 0) and repeats of an Id already in the group are skipped.
                if (sat.Id != 0 && !group.Items.Any(j => j.Id == sat.Id))
                {
                    sat.Elevation = ests[stp + 1 + 4 * i];
                    sat.Azimuth = ests[stp + 2 + 4 * i];
                    // The bytes come in machine byte order; on little-endian hosts bts[0] is the
                    // low byte (Signal) and bit 0 of the high byte is IsActive.
                    var bts = BitConverter.GetBytes(ests[stp + 3 + 4 * i]);
                    sat.Signal = bts[0];
                    sat.IsActive = GetBit(bts[1], 0);
                    group.Items.Add(sat);
                }

            }
        }

    }
}
