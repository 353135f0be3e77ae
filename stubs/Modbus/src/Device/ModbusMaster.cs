// Stand-in for Modbus.Device.ModbusMaster of the NModbus4 fork: the standard reads and writes and the maker's user
// functions 71 (text command, text reply), 72 (binary command) and 73 (block transfer), over the transport made by
// ModbusIpMaster.CreateIp or ModbusSerialMaster.CreateRtu.
using System;
using System.IO;
using System.Linq;
using Modbus.Custom;
using Modbus.IO;
using Modbus.Message;

namespace Modbus.Device
{
    public abstract class ModbusMaster : IDisposable
    {
        internal ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; }

        /// <summary>
        /// No count check here; NModbus4 rejects a numberOfPoints outside 1 to 2000 for coil and
        /// input reads before sending anything.
        /// </summary>
        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadDiscretes(1, slaveAddress, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadDiscretes(2, slaveAddress, startAddress, numberOfPoints);
        }

        /// <summary>
        /// No count check here; NModbus4 rejects a numberOfPoints outside 1 to 125 for register
        /// reads before sending anything.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            Transport.UnicastMessage(slaveAddress, Pdu(5, coilAddress, value ? (ushort)0xFF00 : (ushort)0));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Transport.UnicastMessage(slaveAddress, Pdu(6, registerAddress, value));
        }

        /// <summary>
        /// NModbus4 rejects a null array and more than 1968 coils before sending; this stub checks
        /// neither.
        /// </summary>
        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var bytes = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i])
                {
                    bytes[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            Transport.UnicastMessage(slaveAddress, Pdu(15, startAddress, (ushort)data.Length).Concat(new[] { (byte)bytes.Length }).Concat(bytes).ToArray());
        }

        /// <summary>
        /// NModbus4 rejects a null array and more than 123 registers before sending; this stub
        /// checks neither.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var bytes = data.SelectMany(value => new[] { (byte)(value >> 8), (byte)value });
            Transport.UnicastMessage(slaveAddress, Pdu(16, startAddress, (ushort)data.Length).Concat(new[] { (byte)(data.Length * 2) }).Concat(bytes).ToArray());
        }

        /// <summary>Function 71: sends a text command, returns the device's text reply.</summary>
        public UserStrFunctionData UserStrFunctionCode(byte slaveAddress, byte[] data)
        {
            var reply = Transport.UnicastMessage(slaveAddress, Counted(71, data));
            return new UserStrFunctionData(Payload(reply));
        }

        /// <summary>Function 72: sends command, two parameters and data; returns the device's binary reply.</summary>
        public UserBinFunctionData UserBinFunctionCode(byte slaveAddress, ushort command, ushort param1, ushort param2, byte[] data)
        {
            var request = new[] { (byte)(command >> 8), (byte)command, (byte)(param1 >> 8), (byte)param1, (byte)(param2 >> 8), (byte)param2 };
            var reply = Transport.UnicastMessage(slaveAddress, Counted(72, request.Concat(data).ToArray()));
            return new UserBinFunctionData(Payload(reply));
        }

        /// <summary>Function 73: one block transfer of the function-73 reader (see F73Data).</summary>
        public F73Data F73FunctionCode(byte slaveAddress, F73Data request)
        {
            return F73Data.FromPdu(Transport.UnicastMessage(slaveAddress, request.ToPdu()));
        }

        private bool[] ReadDiscretes(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var reply = Payload(Transport.UnicastMessage(slaveAddress, Pdu(function, startAddress, numberOfPoints)));
            if (reply.Length < (numberOfPoints + 7) / 8)
            {
                throw new IOException($"Reply of {reply.Length} bytes for {numberOfPoints} points.");
            }
            return Enumerable.Range(0, numberOfPoints).Select(i => (reply[i / 8] & (1 << (i % 8))) != 0).ToArray();
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var reply = Payload(Transport.UnicastMessage(slaveAddress, Pdu(function, startAddress, numberOfPoints)));
            if (reply.Length != numberOfPoints * 2)
            {
                throw new IOException($"Reply of {reply.Length} bytes for {numberOfPoints} registers.");
            }
            return Enumerable.Range(0, numberOfPoints).Select(i => (ushort)((reply[2 * i] << 8) | reply[2 * i + 1])).ToArray();
        }

        private static byte[] Pdu(byte function, ushort first, ushort second)
        {
            return new[] { function, (byte)(first >> 8), (byte)first, (byte)(second >> 8), (byte)second };
        }

        private static byte[] Counted(byte function, byte[] data)
        {
            if (data.Length > 251)
            {
                throw new ArgumentException($"Function {function} carries at most 251 bytes.", nameof(data));
            }
            return new[] { function, (byte)data.Length }.Concat(data).ToArray();
        }

        /// <summary>The data after the function code and the one-byte count.</summary>
        private static byte[] Payload(byte[] reply)
        {
            if (reply.Length < 2 || reply[1] != reply.Length - 2)
            {
                throw new IOException($"Reply of function {reply[0]} with a wrong byte count.");
            }
            return reply.Skip(2).ToArray();
        }

        public void Dispose()
        {
            Transport.Dispose();
        }
    }
}
