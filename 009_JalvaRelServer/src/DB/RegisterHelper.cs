/*
 * Turns DataType-tagged items into Modbus register traffic. Read lays each item's registers into a
 * RegisterMap, one for single-register types, two for 32-bit and float types and four for 64-bit
 * types, each with the function code from GetFunction. It reads them through RegisterReader, and
 * ProcessRegisterMap then joins the results back to items by address and decodes them with A and B
 * scaling. Write and WriteReverse apply or undo that scaling and pass the raw number to
 * WriteValue, which encodes it into registers by type. Item addresses are 1-based, while register
 * numbers on the wire are 0-based.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modbus.Device;
using JalvaRel.IO.Core;
using JalvaRel.IO.Readers;

namespace JalvaRel.Server.DB
{
    public static class RegisterHelper
    {
        /// <summary>
        /// The default covers every plain, non-F4 type, read as holding registers. F1 maps to
        /// discrete inputs, F2 to coils and every F4 type to input registers.
        /// </summary>
        public static ModbusDefaultFunction GetFunction(this DataType type)
        {
            switch (type)
            {
                default:
                    return ModbusDefaultFunction.ReadHoldingRegister;
                case DataType.F1:
                    return ModbusDefaultFunction.ReadDiscreteInput;
                case DataType.F2:
                    return ModbusDefaultFunction.ReadCoil;
                case DataType.F4INT8:
                case DataType.F4INT16:
                case DataType.F4INT32:
                case DataType.F4INT64:
                case DataType.F4UINT8:
                case DataType.F4UINT16:
                case DataType.F4UINT32:
                case DataType.F4UINT64:
                case DataType.F4FLOAT32:
                case DataType.F4FLOAT0123:
                case DataType.F4FLOAT1032:
                case DataType.F4FLOAT2301:
                case DataType.F4FLOAT3210:
                    return ModbusDefaultFunction.ReadInputRegister;

            }
        }

        /// <summary>
        /// Copies bytes straight into 16-bit words in host byte order. Callers here pass 4 or 8
        /// bytes from BitConverter, giving two or four words, and on a little-endian host the low
        /// half of the number lands in word 0.
        /// </summary>
        private static ushort[] ToWords(byte[] array)
        {
            var sendData = new ushort[array.Length/2];
            Buffer.BlockCopy(array, 0, sendData, 0, array.Length);
            return sendData;
        }

        public static void WriteReverse(ModbusMaster master, byte deviceAddress, double value, ushort start, DataType type, double a, double b)
        {
            // Undoes the read scaling value*A+B: with A 0.1 and B 0, a value of 25 is written as
            // 250. An A of zero makes the input infinite or NaN, which the integer conversions
            // reject with OverflowException.
            double input = (value - b) / a;
            WriteValue(master, deviceAddress, start, type, input);
        }

        public static void Write(ModbusMaster master, byte deviceAddress, double value, ushort start, DataType type, double a, double b)
        {
            // Applies A and B forward instead: with A 0.1 and B 0, 25 becomes 2.5, which an
            // integer type then rounds to even, giving 2.
            double input = value*a + b;
            WriteValue(master, deviceAddress, start, type, input);
        }
        private static void WriteValue(ModbusMaster master, byte deviceAddress, ushort start, DataType type, double input)
        {
            // Item address 40 goes to register 39; address 0 stays 0 rather than wrapping to
            // 65535.
            start = start > 0 ? (ushort) (start - 1) : (ushort) 0;
            // Types with no case here, such as the F4 types, send nothing.
            switch (type)
            {
                case DataType.F1:
                case DataType.F2:
                    {
                        // Any input above zero turns the coil on; zero or negative turns it off.
                        master.WriteSingleCoil(deviceAddress, start, input > 0.0);
                        return;
                    }
                case DataType.INT8:
                    {
                        // The signed byte is sign-extended into the register, so -1 becomes
                        // 0xFFFF; out-of-range input such as 200 raises OverflowException.
                        master.WriteSingleRegister(deviceAddress, start,
                                                   (ushort) Convert.ToSByte(Math.Round(input, 0)));
                        return;
                    }
                case DataType.UINT8:
                    {
                        master.WriteSingleRegister(deviceAddress, start,
                                                   (ushort) Convert.ToByte(Math.Round(input, 0)));
                        return;
                    }
                case DataType.UINT16:
                    {
                        // Negative input, or input above 65535, raises OverflowException.
                        master.WriteSingleRegister(deviceAddress, start, Convert.ToUInt16(Math.Round(input, 0)));
                        return;
                    }
                case DataType.INT16:
                    {
                        // Reinterprets the two's-complement bits rather than range-checking a
                        // cast, so -2 becomes 0xFFFE.
                        ushort uInt16 = BitConverter.ToUInt16(BitConverter.GetBytes(Convert.ToInt16(Math.Round(input, 0))), 0);
                        master.WriteSingleRegister(deviceAddress, start, uInt16);
                        return;
                    }
                case DataType.UINT32:
                case DataType.UINT32I:
                    {
                        // UINT32 is written high word first at start, as the read takes it; the
                        // word-swapped UINT32I low word first.
                        ushort[] data = ToWords(BitConverter.GetBytes(Convert.ToUInt32(Math.Round(input, 0))));
                        if (type == DataType.UINT32) Array.Reverse(data);
                        master.WriteMultipleRegisters(deviceAddress, start, data);
                        return;
                    }
                case DataType.INT32:
                case DataType.INT32I:
                    {
                        ushort[] data = ToWords(BitConverter.GetBytes(Convert.ToInt32(Math.Round(input, 0))));
                        if (type == DataType.INT32) Array.Reverse(data);
                        master.WriteMultipleRegisters(deviceAddress, start, data);
                        return;
                    }
                case DataType.UINT64:
                    {
                        // The words go out in ToWords order with no reversal, so on a
                        // little-endian host the low word comes first.
                        ushort[] data = ToWords(BitConverter.GetBytes(Convert.ToUInt64(Math.Round(input, 0))));
                        master.WriteMultipleRegisters(deviceAddress, start, data);
                        return;
                    }
                case DataType.INT64:
                    {
                        // Same layout as UINT64, with two's-complement bits for negative values.
                        ushort[] data = ToWords(BitConverter.GetBytes(Convert.ToInt64(Math.Round(input, 0))));
                        master.WriteMultipleRegisters(deviceAddress, start, data);
                        return;
                    }
                case DataType.FLOAT32:
                    {
                        // Single-precision bits in ToWords order, unlike the FLOAT0123 family,
                        // whose word order comes from ModbusFloat.
                        ushort[] data = ToWords(BitConverter.GetBytes(Convert.ToSingle(input)));
                        master.WriteMultipleRegisters(deviceAddress, start, data);
                        break;
                    }
                case DataType.FLOAT0123:
                case DataType.FLOAT1032:
                case DataType.FLOAT2301:
                case DataType.FLOAT3210:
                    {
                        // The byte order of the type, as the read takes it.
                        ModbusFloat.Back(Convert.ToSingle(input), type, out ushort first, out ushort second);
                        master.WriteMultipleRegisters(deviceAddress, start, new[] { first, second });
                        return;
                    }
            }
        }

        /// <summary>
        /// Returns null for an empty list; otherwise it updates the values in place and returns the
        /// same list. canTerminate has effect only when the server-wide TerminateRegisterRequest
        /// setting is also on.
        /// </summary>
        public static List<ItemData> Read(ModbusMaster master, byte DeviceAddr, int offset, List<ItemData> items, ModbusDefaultFunction? forceFunctionControl = null, bool canTerminate = false)
        {
            if (items.Count == 0) return null;

            uint shifter = 0;

            if (offset > 0)
            {
                // Computed in uint and cut to ushort later, so an offset below the first address
                // still shifts addresses down modulo 65536. Example: offset 100 with a first
                // address of 1 gives shifter 99, so an item at 5 is read from 104, which is
                // register 103.
                shifter = (uint)(offset - items[0].Address);
            }

            var builder = new RegisterMap();

            foreach (var item in items)
            {
                var addr = (ushort)(item.Address + shifter);
                addr = addr > 0 ? (ushort)(addr - 1) : (ushort)0;
                builder.Add(new Register(addr, GetFunction(item.DataType)));

                // Multi-register types request the following registers too: a 32-bit or float item
                // at register 103 also asks for 104, and a 64-bit item for 104 to 106.
                switch (item.DataType)
                {
                    case DataType.INT32:
                    case DataType.UINT32:
                    case DataType.FLOAT32:
                    case DataType.F4INT32:
                    case DataType.F4UINT32:
                    case DataType.F4FLOAT32:
                    case DataType.UINT32I:
                    case DataType.INT32I:
                    case DataType.FLOAT0123:
                    case DataType.FLOAT1032:
                    case DataType.FLOAT2301:
                    case DataType.FLOAT3210:
                    case DataType.F4FLOAT0123:
                    case DataType.F4FLOAT1032:
                    case DataType.F4FLOAT2301:
                    case DataType.F4FLOAT3210:
                        builder.Add(new Register((ushort)(addr + 1), GetFunction(item.DataType)));
                        break;
                    case DataType.INT64:
                    case DataType.UINT64:
                    case DataType.F4INT64:
                    case DataType.F4UINT64:
                        builder.Add(new Register((ushort)(addr + 1), GetFunction(item.DataType)));
                        builder.Add(new Register((ushort)(addr + 2), GetFunction(item.DataType)));
                        builder.Add(new Register((ushort)(addr + 3), GetFunction(item.DataType)));
                        break;
                }
            }

            var reader = new RegisterReader {
                ForceFunctionControl = forceFunctionControl,
                Terminate = ServerVariables.Factory.TerminateRegisterRequest && canTerminate
            };

            var result = reader.Read(DeviceAddr, builder, master);
            ProcessRegisterMap(items, result, shifter);
            return items;
        }

        public static void ProcessRegisterMap(List<ItemData> items, RegisterMap map)
        {
            // Decodes a map that was read elsewhere, matching items at their own addresses with no
            // shift.
            ProcessRegisterMap(items, map, 0);
        }

        private static void ProcessRegisterMap(List<ItemData> items, RegisterMap map, uint shifter)
        {
            // Results are matched back to items on the 0-based map address + 1, against each
            // item address moved by the same shifter used when the map was built.
            var q = map.Where(a => a.Value.HasValue)
                       .Join(
                            items,
                            a => a.Address + 1,
                            b => (uint)(ushort)(b.Address + shifter),
                            (a, b) => new
                            {
                                item = b,
                                current = a,
                                next = a == null ? null : map.Next(a.Address)
                            });

            foreach (var pair in q)
            {
                // An exception while decoding one item, for example from a following register read
                // with no value, is swallowed; that item keeps its old Value and the loop moves
                // on.
                try
                {
                    switch (pair.item.DataType)
                    {
                        case DataType.F1:
                            // Bit types take the raw register value, unscaled.
                            pair.item.Value = pair.current.Value.Value;
                            break;
                        case DataType.F2:
                            pair.item.Value = pair.current.Value.Value;
                            break;
                        case DataType.INT8:
                        case DataType.F4INT8:
                            // Signed types reinterpret the raw word through CustomConvert and then
                            // scale it: a decoded 250 with A 0.1 and B 0 gives 25.
                            pair.item.Value = CustomConvert.ToInt8(pair.current.Value.Value) * pair.item.A + pair.item.B;
                            break;
                        case DataType.INT16:
                        case DataType.F4INT16:
                            pair.item.Value = CustomConvert.ToInt16(pair.current.Value.Value) * pair.item.A + pair.item.B;
                            break;
                        case DataType.INT32:
                        case DataType.F4INT32:
                            pair.item.Value = CustomConvert.ToInt32(pair.current.Value.Value, pair.next.Value.Value) * pair.item.A + pair.item.B;
                            break;
                        case DataType.INT32I:
                            pair.item.Value = CustomConvert.ToInt32I(pair.current.Value.Value, pair.next.Value.Value) * pair.item.A + pair.item.B;
                            break;
                        case DataType.UINT8:
                        case DataType.F4UINT8:
                            pair.item.Value = CustomConvert.ToUInt8(pair.current.Value.Value) * pair.item.A + pair.item.B;
                            break;
                        case DataType.UINT16:
                        case DataType.F4UINT16:
                            // Unsigned 16-bit needs no reinterpretation, so the raw word is scaled
                            // directly.
                            pair.item.Value = (pair.current.Value.Value) * pair.item.A + pair.item.B;
                            break;
                        case DataType.UINT32:
                        case DataType.F4UINT32:
                            pair.item.Value = CustomConvert.ToUInt32(pair.current.Value.Value, pair.next.Value.Value) *
                                              pair.item.A + pair.item.B;
                            break;
                        case DataType.UINT32I:
                            pair.item.Value = CustomConvert.ToUInt32I(pair.current.Value.Value, pair.next.Value.Value) *
                                              pair.item.A + pair.item.B;
                            break;
                        case DataType.FLOAT32:
                        case DataType.F4FLOAT32:
                            // The next register comes first in the argument list here, and A and B
                            // are applied inside ToFloat32.
                            pair.item.Value = CustomConvert.ToFloat32(pair.next.Value.Value, pair.current.Value.Value,
                                                                      pair.item.A, pair.item.B);
                            break;
                        case DataType.INT64:
                        case DataType.F4INT64:
                            // Four words are taken, from this register, the next one and the ones
                            // at +2 and +3 via AddAddr. The result is narrowed to float, so only
                            // about seven significant digits survive.
                            pair.item.Value = (float)CustomConvert.ToInt64(pair.current.Value.Value, pair.next.Value.Value,
                                                                    map.AddAddr(pair.current.Address, 2).Value.Value,
                                                                    map.AddAddr(pair.current.Address, 3).Value.Value,
                                                                    pair.item.A, pair.item.B);
                            break;
                        case DataType.UINT64:
                        case DataType.F4UINT64:
                            pair.item.Value = (float)CustomConvert.ToUInt64(pair.current.Value.Value, pair.next.Value.Value,
                                                                     map.AddAddr(pair.current.Address, 2).Value.Value,
                                                                     map.AddAddr(pair.current.Address, 3).Value.Value,
                                                                     pair.item.A, pair.item.B);
                            break;
                        case DataType.FLOAT0123:
                        case DataType.FLOAT1032:
                        case DataType.FLOAT2301:
                        case DataType.FLOAT3210:
                        case DataType.F4FLOAT0123:
                        case DataType.F4FLOAT1032:
                        case DataType.F4FLOAT2301:
                        case DataType.F4FLOAT3210:
                            // The byte-order float types decode through ModbusFloat with no A/B
                            // scaling.
                            pair.item.Value = ModbusFloat.Fwd(pair.current.Value.Value, pair.next.Value.Value,
                                                              pair.item.DataType);
                            break;
                    }

                    // The range check applies only when Min is below Max, so the default 0/0 turns
                    // it off. With Min 0 and Max 100, a decoded 150 leaves HasChanges false and 80
                    // leaves it true.
                    if (pair.item.Min < pair.item.Max && pair.item.HasChanges)
                    {
                        pair.item.HasChanges = pair.item.Value >= pair.item.Min && pair.item.Value <= pair.item.Max;
                    }
                }
                catch
                {

                }
            }
        }
    }
}
