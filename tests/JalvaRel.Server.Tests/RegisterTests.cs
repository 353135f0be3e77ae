using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using JalvaRel.Data;
using JalvaRel.Server.DB;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class RegisterTests
    {
        [Fact]
        public void DataTypesPickFunctionWordOrderAndScale()
        {
            using (var device = new StandInDevice(0, false))
            using (var client = new TcpClient("127.0.0.1", device.Port))
            using (var master = ModbusIpMaster.CreateIp(client))
            {
                // i_32: high word first; f: low word first (12.5 = 0x41480000); input register; coil.
                device.DataStore.HoldingRegisters[1] = 1;
                device.DataStore.HoldingRegisters[2] = 2;
                device.DataStore.HoldingRegisters[3] = 0x0000;
                device.DataStore.HoldingRegisters[4] = 0x4148;
                device.DataStore.InputRegisters[10] = 7;
                device.DataStore.CoilDiscretes[6] = true;
                var items = new List<ItemData>
                {
                    new ItemData { Address = 1, DataType = DataTypeModbus.i_32, A = 1, B = 0 },
                    new ItemData { Address = 3, DataType = DataTypeModbus.f, A = 2, B = 1 },
                    new ItemData { Address = 10, DataType = DataTypeModbus.u_i16_invalid, A = 0.5f, B = 0 },
                    new ItemData { Address = 6, DataType = DataTypeModbus.d_i1, A = 1, B = 0 },
                };

                RegisterHelper.Read(master, 1, 0, items);

                // 65538 = 1 × 65536 + 2, so i_32 takes the first register as the high word; A = 1
                // and B = 0 leave it unscaled.
                Assert.Equal(65538.0, items[0].Value, 3);
                // 12.5 from the float register pair, times A = 2, plus B = 1, gives 26.
                Assert.Equal(26.0, items[1].Value, 3);
                // 7 from the input register times A = 0.5 gives 3.5.
                Assert.Equal(3.5, items[2].Value, 3);
                Assert.Equal(1.0, items[3].Value, 3);
                // A first read counts as a change for every item.
                Assert.All(items, i => Assert.True(i.HasChanges));
            }
        }

        [Fact]
        public void WrittenValuesReadBackInTheWordOrderOfTheirType()
        {
            using (var device = new StandInDevice(0, false))
            using (var client = new TcpClient("127.0.0.1", device.Port))
            using (var master = ModbusIpMaster.CreateIp(client))
            {
                var items = new List<ItemData>
                {
                    new ItemData { Address = 1, DataType = DataTypeModbus.i_32, A = 1, B = 0 },
                    new ItemData { Address = 3, DataType = DataTypeModbus.i_32i, A = 1, B = 0 },
                    new ItemData { Address = 5, DataType = DataTypeModbus.modbus_float_msb_msw, A = 1, B = 0 },
                    new ItemData { Address = 7, DataType = DataTypeModbus.modbus_float_lsb_lsw, A = 1, B = 0 },
                };
                // Each value is 70000 plus its address, above 65535, so it reads back intact only
                // if both registers of the pair are written and read in the same order; items sit
                // two addresses apart because each takes two registers.
                foreach (var item in items)
                    RegisterHelper.Write(master, 1, 70000 + item.Address, (ushort)item.Address, item.DataType, 1, 0);

                RegisterHelper.Read(master, 1, 0, items);

                Assert.Equal(new[] { 70001.0, 70003.0, 70005.0, 70007.0 }, items.Select(i => i.Value));
            }
        }
    }
}
