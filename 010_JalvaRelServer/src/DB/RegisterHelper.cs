/*
 * Encodes and decodes ItemData values against Modbus registers. Read lays out a RegisterMap
 * covering each item's one to four registers and lets RegisterReader fetch them.
 * ProcessRegisterMap then decodes the words into the items with CustomConvert or ModbusFloat and
 * each item's A and B. The Write methods run the other way: they scale a value, split it into
 * words or a bit, and store it in a slave's tables or send it through a master. GetFunction ties
 * reading and slave writing to the same register table per data type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.IO.Core;
using JalvaRel.IO.Readers;
using Modbus.Device;

namespace JalvaRel.Server.DB
{
    public static class RegisterHelper
    {
        /// <summary>
        /// Every _invalid type reads input registers, d_i1 reads coils and d_i reads discrete
        /// inputs. Every other type, including the plain numeric ones, reads holding registers, and
        /// the slave writer uses the same choice to pick its table.
        /// </summary>
        public static ModbusDefaultFunction GetFunction(this DataTypeModbus type)
        {
            switch (type)
            {
                case DataTypeModbus.u_i8_invalid:
                case DataTypeModbus.u_i16_invalid:
                case DataTypeModbus.u_i32_invalid:
                case DataTypeModbus.u_i64_invalid:
                case DataTypeModbus.i_8_invalid:
                case DataTypeModbus.i_16_invalid:
                case DataTypeModbus.i_32_invalid:
                case DataTypeModbus.i_64_invalid:
                case DataTypeModbus.f_invalid:
                case DataTypeModbus.modbus_float_msb_msw_invalid:
                case DataTypeModbus.modbus_float_msb_lsw_invalid:
                case DataTypeModbus.modbus_float_lsb_msw_invalid:
                case DataTypeModbus.modbus_float_lsb_lsw_invalid:
                    {
                        return ModbusDefaultFunction.ReadInputRegisters;
                    }
                case DataTypeModbus.d_i1:
                    {
                        return ModbusDefaultFunction.ReadCoils;
                    }
                case DataTypeModbus.d_i:
                    {
                        return ModbusDefaultFunction.ReadDiscretInputs;
                    }
            }
            return ModbusDefaultFunction.ReadHoldingRegisters;
        }

        /// <summary>
        /// Copies raw bytes, so on a little-endian host words[0] is the low half: 0x00010002
        /// becomes {0x0002, 0x0001}. An odd byte count would not fit and makes BlockCopy throw; the
        /// callers pass 4 or 8 bytes.
        /// </summary>
        private static ushort[] ToWords(byte[] array)
        {
            var words = new ushort[array.Length / 2];
            Buffer.BlockCopy(array, 0, words, 0, array.Length);
            return words;
        }

        /// <summary>
        /// Applies the inverse of the read scaling, (value - b) / a, so with a=0.1 and b=0 a value
        /// of 50 stores 500. An a of 0 gives an infinity or NaN, which the integer conversions
        /// reject with OverflowException.
        /// </summary>
        public static void Write(ModbusSlave slave, double value, ushort start, DataTypeModbus type, double a, double b)
        {
            var convertedValue = (value - b) / a;
            WriteValue(slave, start, type, convertedValue);
        }

        /// <summary>
        /// Writes straight into the slave's tables at start as given, without the one-based shift
        /// the master path applies. Math.Round uses banker's rounding, so 2.5 stores 2 and 3.5
        /// stores 4.
        /// </summary>
        private static void WriteValue(ModbusSlave slave, ushort start, DataTypeModbus type, double input)
        {
            var dataStore = slave.DataStore.HoldingRegisters;
            // Keeps each register type in the table GetFunction makes the reader use, so _invalid
            // types land in input registers.
            if (GetFunction(type) == ModbusDefaultFunction.ReadInputRegisters)
                dataStore = slave.DataStore.InputRegisters;
            switch (type)
            {
                // Each bit type lands in the table GetFunction reads; any positive value is true.
                case DataTypeModbus.d_i: //discrete inputs
                    {
                        slave.DataStore.InputDiscretes[start] = input > 0;
                    }
                    break;
                case DataTypeModbus.d_i1: //coils
                    {
                        slave.DataStore.CoilDiscretes[start] = input > 0;
                    }
                    break;
                case DataTypeModbus.u_i8:
                case DataTypeModbus.u_i8_invalid:
                    {
                        // Convert.ToSByte accepts -128..127 and the cast sign-extends, so -1 is
                        // stored as 0xFFFF. The reader's ToInt8 takes the low byte back to -1.
                        dataStore[start] = (ushort)Convert.ToSByte(Math.Round(input));
                        break;
                    }
                case DataTypeModbus.i_8:
                case DataTypeModbus.i_8_invalid:
                    {
                        // Accepts 0..255; anything outside throws OverflowException.
                        dataStore[start] = Convert.ToByte(Math.Round(input));
                        break;
                    }
                case DataTypeModbus.i_16:
                case DataTypeModbus.i_16_invalid:
                    {
                        // Stores unsigned 0..65535 unchanged, which is how the read side takes it.
                        dataStore[start] = Convert.ToUInt16(Math.Round(input));
                        break;
                    }
                case DataTypeModbus.u_i16:
                case DataTypeModbus.u_i16_invalid:
                    {
                        // Convert.ToInt16 takes -32768..32767 and its bits are stored as is, so -2
                        // becomes 0xFFFE, which ToInt16 reads back as -2.
                        dataStore[start] = BitConverter.ToUInt16(BitConverter.GetBytes(Convert.ToInt16(Math.Round(input))), 0);
                        break;
                    }
                case DataTypeModbus.i_32:
                case DataTypeModbus.i_32_invalid:
                case DataTypeModbus.i_32i:
                    {
                        // Written high word first at start, as the read takes it; the word-swapped
                        // i_32i low word first. Convert throws for negative or out-of-range input.
                        var temp = ToWords(BitConverter.GetBytes(Convert.ToUInt32(Math.Round(input))));
                        if (type != DataTypeModbus.i_32i) Array.Reverse(temp);
                        for (int i = 0; i < temp.Length; i++)
                        {
                            dataStore[start + i] = temp[i];
                        }
                        break;
                    }
                case DataTypeModbus.u_i32:
                case DataTypeModbus.u_i32_invalid:
                case DataTypeModbus.u_i32i:
                    {
                        // Uses the signed 32-bit range. As with i_32, the words are reversed to
                        // put the high word at start, except for the word-swapped u_i32i.
                        var temp = ToWords(BitConverter.GetBytes(Convert.ToInt32(Math.Round(input))));
                        if (type != DataTypeModbus.u_i32i) Array.Reverse(temp);
                        for (int i = 0; i < temp.Length; i++)
                        {
                            dataStore[start + i] = temp[i];
                        }
                        break;
                    }
                case DataTypeModbus.i_64:
                case DataTypeModbus.i_64_invalid:
                    {
                        // No reversal: on a little-endian host the lowest word goes to start,
                        // which is how the 64-bit read assembles its four registers.
                        var temp = ToWords(BitConverter.GetBytes(Convert.ToUInt64(Math.Round(input))));
                        for (int i = 0; i < temp.Length; i++)
                        {
                            dataStore[start + i] = temp[i];
                        }
                        break;
                    }
                case DataTypeModbus.u_i64:
                case DataTypeModbus.u_i64_invalid:
                    {
                        var temp = ToWords(BitConverter.GetBytes(Convert.ToInt64(Math.Round(input))));
                        for (int i = 0; i < temp.Length; i++)
                        {
                            dataStore[start + i] = temp[i];
                        }
                        break;
                    }
                case DataTypeModbus.f:
                case DataTypeModbus.f_invalid:
                    {
                        // Puts the low word at start, matching the read, which passes the next
                        // register as the high word.
                        var temp = ToWords(BitConverter.GetBytes(Convert.ToSingle(input)));
                        for (int i = 0; i < temp.Length; i++)
                        {
                            dataStore[start + i] = temp[i];
                        }
                        break;
                    }
                case DataTypeModbus.modbus_float_msb_msw:
                case DataTypeModbus.modbus_float_msb_lsw:
                case DataTypeModbus.modbus_float_lsb_msw:
                case DataTypeModbus.modbus_float_lsb_lsw:
                case DataTypeModbus.modbus_float_msb_msw_invalid:
                case DataTypeModbus.modbus_float_msb_lsw_invalid:
                case DataTypeModbus.modbus_float_lsb_msw_invalid:
                case DataTypeModbus.modbus_float_lsb_lsw_invalid:
                    {
                        // The byte order of the type, as the read takes it.
                        ModbusFloat.Back(Convert.ToSingle(input), type, out ushort first, out ushort second);
                        dataStore[start] = first;
                        dataStore[start + 1] = second;
                        break;
                    }
                // Any other type stores nothing.
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Scales by (value - b) / a, the inverse of what ProcessRegisterMap applies, whereas Write
        /// below applies value * a + b. With a=0.1 and b=0, a value of 50 sends 500 here and 5
        /// there.
        /// </summary>
        public static void WriteReverse(ModbusMaster master, byte deviceAddress, double value, ushort start, DataTypeModbus type, double a, double b)
        {
            var convertedValue = (value - b)/a;
            WriteValue(master, deviceAddress, start, type, convertedValue);
        }

        public static void Write(ModbusMaster master, byte deviceAddress, double value, ushort start, DataTypeModbus type, double a, double b)
        {
            var convertedValue = value*a + b;
            WriteValue(master, deviceAddress, start, type, convertedValue);
        }

        private static void WriteValue(ModbusMaster master, byte deviceAddress, ushort start, DataTypeModbus type, double input)
        {
            // Item addresses are one-based and the protocol address is one less, so start 1 and
            // start 0 both address register 0, and 40 addresses 39.
            start = start > 0 ? (ushort)(start - 1) : (ushort)0;
            switch (type)
            {
                // Both bit types go out as a single-coil write.
                case DataTypeModbus.d_i1: //coils
                case DataTypeModbus.d_i: //discrete inputs
                    {
                        master.WriteSingleCoil(deviceAddress, start, input > 0);
                        break;
                    }
                case DataTypeModbus.u_i8:
                    {
                        // Single-register writes use the same value ranges and bit patterns as the
                        // slave writer above.
                        master.WriteSingleRegister(deviceAddress, start, (ushort)Convert.ToSByte(Math.Round(input)));
                        break;
                    }
                case DataTypeModbus.i_8:
                    {
                        master.WriteSingleRegister(deviceAddress, start, Convert.ToByte(Math.Round(input)));
                        break;
                    }
                case DataTypeModbus.i_16:
                    {
                        master.WriteSingleRegister(deviceAddress, start, Convert.ToUInt16(Math.Round(input)));
                        break;
                    }
                case DataTypeModbus.u_i16:
                    {
                        master.WriteSingleRegister(deviceAddress, start, BitConverter.ToUInt16(BitConverter.GetBytes(Convert.ToInt16(Math.Round(input))), 0));
                        break;
                    }
                case DataTypeModbus.i_32:
                case DataTypeModbus.i_32i:
                    {
                        // i_32 goes high word first at start, as the read takes it; the
                        // word-swapped i_32i low word first.
                        var words = ToWords(BitConverter.GetBytes(Convert.ToUInt32(Math.Round(input))));
                        if (type == DataTypeModbus.i_32) Array.Reverse(words);
                        master.WriteMultipleRegisters(deviceAddress, start, words);
                        break;
                    }
                // Same as i_32 but with the signed range: u_i32 is reversed to put the high word
                // first, and u_i32i is sent as built.
                case DataTypeModbus.u_i32:
                case DataTypeModbus.u_i32i:
                    {
                        var words = ToWords(BitConverter.GetBytes(Convert.ToInt32(Math.Round(input))));
                        if (type == DataTypeModbus.u_i32) Array.Reverse(words);
                        master.WriteMultipleRegisters(deviceAddress, start, words);
                        break;
                    }
                case DataTypeModbus.i_64:
                    {
                        // Sends four words, lowest first on a little-endian host, with no
                        // reversal.
                        master.WriteMultipleRegisters(deviceAddress, start, ToWords(BitConverter.GetBytes(Convert.ToUInt64(Math.Round(input)))));
                        break;
                    }
                case DataTypeModbus.u_i64:
                    {
                        master.WriteMultipleRegisters(deviceAddress, start, ToWords(BitConverter.GetBytes(Convert.ToInt64(Math.Round(input)))));
                        break;
                    }
                case DataTypeModbus.f:
                    {
                        // Low word first, as in the slave writer.
                        master.WriteMultipleRegisters(deviceAddress, start, ToWords(BitConverter.GetBytes(Convert.ToSingle(input))));
                        break;
                    }
                case DataTypeModbus.modbus_float_msb_msw:
                case DataTypeModbus.modbus_float_msb_lsw:
                case DataTypeModbus.modbus_float_lsb_msw:
                case DataTypeModbus.modbus_float_lsb_lsw:
                    {
                        // The byte order of the type, as the read takes it.
                        ModbusFloat.Back(Convert.ToSingle(input), type, out ushort first, out ushort second);
                        master.WriteMultipleRegisters(deviceAddress, start, new[] { first, second });
                        break;
                    }
                // The _invalid types, and any other type not listed, fall here and send nothing.
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns null for an empty list; otherwise it returns the same list with decoded values.
        /// The first item's address anchors any offset.
        /// </summary>
        public static List<ItemData> Read(ModbusMaster master, byte DeviceAddr, int offset, List<ItemData> items, ModbusDefaultFunction? forceFunctionControl = null, bool canTerminate = false)
        {
            if (items.Count == 0) return null;
            uint srcStartAddress = Convert.ToUInt32(items[0].Address);
            uint dstStartAdress = 0;
            // With a positive offset, the block moves so that the first item lands on offset. The
            // difference may be negative and wrap around, and the uint and ushort arithmetic below
            // turns it back into a shift: items at 100 and 102 with offset 1 map to 1 and 3.
            if (offset > 0)
                dstStartAdress = (uint)(offset - srcStartAddress);

            var map = new RegisterMap();
            foreach (ItemData item in items)
            {
                ushort addr = (ushort)(item.Address + dstStartAdress);
                // Converts to the zero-based protocol address; ProcessRegisterMap adds the one
                // back when matching.
                addr = addr > 0 ? (ushort)(addr - 1) : (ushort)0;
                map.Add(new Register(addr, item.DataType.GetFunction()));
                // Multi-register types add their following registers so the whole value is
                // fetched: one more for 32-bit types and three more for 64-bit ones. The 8-bit,
                // 16-bit and bit types use one register.
                switch (item.DataType)
                {
                    case DataTypeModbus.u_i32:
                    case DataTypeModbus.i_32:
                    case DataTypeModbus.f:
                    case DataTypeModbus.modbus_float_msb_msw:
                    case DataTypeModbus.modbus_float_msb_lsw:
                    case DataTypeModbus.modbus_float_lsb_msw:
                    case DataTypeModbus.modbus_float_lsb_lsw:
                    // The 32-bit reversed-word types need the second register too.
                    case DataTypeModbus.u_i32i:
                    case DataTypeModbus.u_i32_invalid:
                    case DataTypeModbus.i_32i:
                    case DataTypeModbus.i_32_invalid:
                    case DataTypeModbus.f_invalid:
                    case DataTypeModbus.modbus_float_msb_msw_invalid:
                    case DataTypeModbus.modbus_float_msb_lsw_invalid:
                    case DataTypeModbus.modbus_float_lsb_msw_invalid:
                    case DataTypeModbus.modbus_float_lsb_lsw_invalid:
                        {
                            map.Add(new Register((ushort)(addr + 1), item.DataType.GetFunction()));
                            break;
                        }
                    case DataTypeModbus.u_i64:
                    case DataTypeModbus.i_64:
                    case DataTypeModbus.u_i64_invalid:
                    case DataTypeModbus.i_64_invalid:
                        {
                            map.Add(new Register((ushort)(addr + 1), item.DataType.GetFunction()));
                            map.Add(new Register((ushort)(addr + 2), item.DataType.GetFunction()));
                            map.Add(new Register((ushort)(addr + 3), item.DataType.GetFunction()));
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            // Terminate is set only when both the server factory setting and the caller's
            // canTerminate are true. The map the reader returns replaces the one built here and is
            // decoded with the same shift.
            map = new RegisterReader() { ForceFunctionControl = forceFunctionControl, Terminate = ServerVariables.Factory.TerminateRegisterRequest && canTerminate }.Read(DeviceAddr, map, master);
            ProcessRegisterMap(items, map, dstStartAdress);
            return items;
        }

        /// <summary>
        /// Matches map entries to items by zero-based address + 1, each item moved by the shift the
        /// map was built with. Items whose register has no value stay untouched, HasChanges included.
        /// </summary>
        public static void ProcessRegisterMap(List<ItemData> items, RegisterMap map, uint shift = 0)
        {
            // Only registers holding a value take part. Without a shift, an item at address 0 is
            // mapped to register 0, whose key 0 + 1 never equals 0, so that item is left as it is.
            foreach (var entry in map
                .Where(r => r.Value.HasValue)
                .Join(items, a => a.Address + 1, b => (ushort)(b.Address + shift), (a, b) => new
                {
                    current = a,
                    next = a == null ? null : map.Next(a.Address),
                    item = b
                }))
            {
                // Any exception, such as a missing or empty neighbour register or an out-of-range
                // conversion, is swallowed. That item's Value and HasChanges stay unchanged, and
                // the loop goes on.
                try
                {
                    switch ((entry.item).DataType)
                    {
                        // Bit values are taken raw, without A and B.
                        case DataTypeModbus.d_i1:
                            {
                                entry.item.Value = entry.current.Value.Value;
                                break;
                            }
                        case DataTypeModbus.d_i:
                            {
                                entry.item.Value = entry.current.Value.Value;
                                break;
                            }
                        case DataTypeModbus.u_i8:
                        case DataTypeModbus.u_i8_invalid:
                            {
                                // Reads the low byte as signed and then scales it: 0x00FF with A=1
                                // and B=0 gives -1.
                                entry.item.Value = CustomConvert.ToInt8(entry.current.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.i_8:
                        case DataTypeModbus.i_8_invalid:
                            {
                                entry.item.Value = CustomConvert.ToUInt8(entry.current.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.i_16:
                        case DataTypeModbus.i_16_invalid:
                            {
                                // Takes the raw word as unsigned 0..65535 and scales it.
                                entry.item.Value = entry.current.Value.Value * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.u_i16:
                        case DataTypeModbus.u_i16_invalid:
                            {
                                // Signed reading: 0xFFFE gives -2 before scaling.
                                entry.item.Value = CustomConvert.ToInt16(entry.current.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.i_32:
                        case DataTypeModbus.i_32_invalid:
                            {
                                // Multiplied by the float A, the count keeps only 24 bits of precision, so counts above
                                // 16,777,216 are rounded.
                                entry.item.Value = CustomConvert.ToUInt32(entry.current.Value.Value, entry.next.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.i_32i:
                            {
                                // The first register is the low word here: current 0x0002 and next
                                // 0x0001 give 65538.
                                entry.item.Value = CustomConvert.ToUInt32I(entry.current.Value.Value, entry.next.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.u_i32:
                        case DataTypeModbus.u_i32_invalid:
                            {
                                // Signed, with the first register high: current 0xFFFF and next
                                // 0xFFFE give -2.
                                entry.item.Value = CustomConvert.ToInt32(entry.current.Value.Value, entry.next.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.u_i32i:
                            {
                                entry.item.Value = CustomConvert.ToInt32I(entry.current.Value.Value, entry.next.Value.Value) * entry.item.A + entry.item.B;
                                break;
                            }
                        case DataTypeModbus.f:
                        case DataTypeModbus.f_invalid:
                            {
                                // The next register is passed as Hi, so current supplies the low
                                // 16 bits of the float's bit pattern.
                                entry.item.Value = CustomConvert.ToFloat32(entry.next.Value.Value, entry.current.Value.Value, entry.item.A, entry.item.B);
                                break;
                            }
                        case DataTypeModbus.u_i64:
                        case DataTypeModbus.u_i64_invalid:
                            {
                                // On a little-endian host current is the lowest word, and the
                                // registers two and three addresses above it, found through
                                // AddAddr, supply the upper words.
                                entry.item.Value = CustomConvert.ToInt64(entry.current.Value.Value, entry.next.Value.Value
                                , map.AddAddr(entry.current.Address, 2).Value.Value, map.AddAddr(entry.current.Address, 3).Value.Value, entry.item.A, entry.item.B);
                                break;
                            }
                        case DataTypeModbus.i_64:
                        case DataTypeModbus.i_64_invalid:
                            {
                                entry.item.Value = CustomConvert.ToUInt64(entry.current.Value.Value, entry.next.Value.Value
                                , map.AddAddr(entry.current.Address, 2).Value.Value, map.AddAddr(entry.current.Address, 3).Value.Value, entry.item.A, entry.item.B);
                                break;
                            }
                        case DataTypeModbus.modbus_float_msb_msw:
                        case DataTypeModbus.modbus_float_msb_lsw:
                        case DataTypeModbus.modbus_float_lsb_msw:
                        case DataTypeModbus.modbus_float_lsb_lsw:
                        case DataTypeModbus.modbus_float_msb_msw_invalid:
                        case DataTypeModbus.modbus_float_msb_lsw_invalid:
                        case DataTypeModbus.modbus_float_lsb_msw_invalid:
                        case DataTypeModbus.modbus_float_lsb_lsw_invalid:
                            {
                                // The byte order comes from the type; A and B are not applied.
                                entry.item.Value = ModbusFloat.Fwd(entry.current.Value.Value,entry.next.Value.Value,entry.item.DataType);
                                break;
                            }
                        
                    }
                    // Runs only after a successful decode, so an out-of-range value clears the
                    // change mark that the assignment set.
                    entry.item.ProcessMinMax();
                }
                catch {}
            }
        }
    }
}
