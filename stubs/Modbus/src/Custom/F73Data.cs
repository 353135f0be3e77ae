// Stand-in for Modbus.Custom.F73Data of the NModbus4 fork: request and reply of the maker's block-transfer function 73.
// On the wire (PDU): 73, byte count n (16 bit), then n bytes: Command, Param1, Param2 (16 bit), Offset, Size (32 bit),
// Data; all numbers high byte first. A request asks for Size bytes of the device resource (Command, Param1, Param2)
// from Offset, or, with Data, writes Data there; the reply carries the bytes read (none for a write) and, in Size,
// the whole size of that resource.
using System;

namespace Modbus.Custom
{
    public class F73Data
    {
        private const int HeaderSize = 14;

        public F73Data(ushort command, ushort param1, ushort param2, uint offset, byte[] data = null)
        {
            Command = command;
            Param1 = param1;
            Param2 = param2;
            Offset = offset;
            Data = data ?? new byte[0];
        }

        public ushort Command { get; set; }

        public ushort Param1 { get; set; }

        public ushort Param2 { get; set; }

        public uint Offset { get; set; }

        /// <summary>Request: bytes wanted; reply: whole size of the resource.</summary>
        public uint Size { get; set; }

        public byte[] Data { get; set; }

        internal byte[] ToPdu()
        {
            int count = HeaderSize + Data.Length;
            var pdu = new byte[3 + count];
            pdu[0] = 73;
            Put(pdu, 1, (uint)count, 2);
            Put(pdu, 3, Command, 2);
            Put(pdu, 5, Param1, 2);
            Put(pdu, 7, Param2, 2);
            Put(pdu, 9, Offset, 4);
            Put(pdu, 13, Size, 4);
            Data.CopyTo(pdu, 17);
            return pdu;
        }

        internal static F73Data FromPdu(byte[] pdu)
        {
            if (pdu.Length < 3 + HeaderSize || Get(pdu, 1, 2) != pdu.Length - 3)
            {
                throw new FormatException("Function 73 frame of a wrong length.");
            }
            var data = new byte[pdu.Length - 17];
            Array.Copy(pdu, 17, data, 0, data.Length);
            return new F73Data((ushort)Get(pdu, 3, 2), (ushort)Get(pdu, 5, 2), (ushort)Get(pdu, 7, 2), Get(pdu, 9, 4), data)
            {
                Size = Get(pdu, 13, 4)
            };
        }

        private static void Put(byte[] buffer, int offset, uint value, int length)
        {
            for (int i = length - 1; i >= 0; i--, value >>= 8)
            {
                buffer[offset + i] = (byte)value;
            }
        }

        private static uint Get(byte[] buffer, int offset, int length)
        {
            uint value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | buffer[offset + i];
            }
            return value;
        }
    }
}
