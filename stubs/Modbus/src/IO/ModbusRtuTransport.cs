// Stand-in for the RTU transport of the NModbus4 fork: unit id, PDU, CRC-16 (low byte first). The frame length follows
// from the function code: the standard functions as in the Modbus specification, the maker's user functions 71 and 72
// with a one-byte count after the function code, function 73 with a two-byte count (high byte first).
using System.Collections.Generic;
using System.IO;
using Modbus.Utility;

namespace Modbus.IO
{
    internal class ModbusRtuTransport : ModbusTransport
    {
        internal ModbusRtuTransport(IStreamResource streamResource)
            : base(streamResource)
        {
        }

        internal override void BeginTransaction()
        {
            StreamResource.DiscardInBuffer();
        }

        internal override void WriteFrame(byte unit, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = unit;
            pdu.CopyTo(frame, 1);
            var crc = ModbusUtility.CalculateCrc(frame, 0, pdu.Length + 1);
            frame[frame.Length - 2] = crc[0];
            frame[frame.Length - 1] = crc[1];
            StreamResource.Write(frame, 0, frame.Length);
        }

        internal override byte[] ReadFrame(out byte unit, bool request)
        {
            var frame = new List<byte>();
            Take(frame, 2);
            byte function = frame[1];
            if ((function & 0x80) != 0)
            {
                Take(frame, 1);
            }
            else
            {
                switch (function)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                        if (request)
                        {
                            Take(frame, 4);
                        }
                        else
                        {
                            Take(frame, 1);
                            Take(frame, frame[2]);
                        }
                        break;
                    case 5:
                    case 6:
                        Take(frame, 4);
                        break;
                    case 15:
                    case 16:
                        Take(frame, 4);
                        if (request)
                        {
                            Take(frame, 1);
                            Take(frame, frame[6]);
                        }
                        break;
                    case 71:
                    case 72:
                        Take(frame, 1);
                        Take(frame, frame[2]);
                        break;
                    case 73:
                        Take(frame, 2);
                        Take(frame, (frame[2] << 8) | frame[3]);
                        break;
                    default:
                        throw new IOException($"Function {function} is not known to the RTU framing.");
                }
            }
            Take(frame, 2);
            var bytes = frame.ToArray();
            var crc = ModbusUtility.CalculateCrc(bytes, 0, bytes.Length - 2);
            if (crc[0] != bytes[bytes.Length - 2] || crc[1] != bytes[bytes.Length - 1])
            {
                throw new IOException("RTU frame with a wrong CRC.");
            }
            unit = bytes[0];
            var pdu = new byte[bytes.Length - 3];
            System.Array.Copy(bytes, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        private void Take(List<byte> frame, int count)
        {
            var buffer = new byte[count];
            ReadExactly(buffer, 0, count);
            frame.AddRange(buffer);
        }
    }
}
