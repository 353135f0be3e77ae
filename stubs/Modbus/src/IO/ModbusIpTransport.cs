// Stand-in for the Modbus TCP transport of the NModbus4 fork: MBAP header (transaction id, protocol 0, length, unit id)
// before each PDU.
using System.IO;

namespace Modbus.IO
{
    internal class ModbusIpTransport : ModbusTransport
    {
        private ushort _transactionId;

        internal ModbusIpTransport(IStreamResource streamResource)
            : base(streamResource)
        {
        }

        internal override void BeginTransaction()
        {
            _transactionId++;
        }

        internal override void WriteFrame(byte unit, byte[] pdu)
        {
            var frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(_transactionId >> 8);
            frame[1] = (byte)_transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unit;
            pdu.CopyTo(frame, 7);
            StreamResource.Write(frame, 0, frame.Length);
        }

        internal override byte[] ReadFrame(out byte unit, bool request)
        {
            var header = new byte[7];
            ReadExactly(header, 0, header.Length);
            var transactionId = (ushort)((header[0] << 8) | header[1]);
            int length = (header[4] << 8) | header[5];
            if (header[2] != 0 || header[3] != 0 || length < 2)
            {
                throw new IOException("Not a Modbus TCP frame.");
            }
            unit = header[6];
            var pdu = new byte[length - 1];
            ReadExactly(pdu, 0, pdu.Length);
            if (request)
            {
                _transactionId = transactionId;
            }
            else if (transactionId != _transactionId)
            {
                throw new IOException($"Reply to transaction {transactionId}, expected {_transactionId}.");
            }
            return pdu;
        }
    }
}
