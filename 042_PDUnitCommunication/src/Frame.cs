/*
 * Builds and checks stack frames. Wrap writes the sync pair, command, length and payload, then
 * appends a CRC over everything after the sync pair. GetCommand and ConsoleCommand are shortcuts
 * over Wrap. Crc16 is the same checksum FrameProcessor recomputes when it parses.
 */
using System;
using System.IO;
using System.Text;

namespace PDUnit.Communication
{
    /// <summary>
    /// One stack frame: 0xA5 0x5A, command (1 byte), payload length (4 bytes, little-endian),
    /// payload, CRC-16/Modbus of command + length + payload (2 bytes, little-endian).
    /// </summary>
    public class Frame
    {
        public const byte SYNC0 = 0xA5;
        public const byte SYNC1 = 0x5A;
        /// <summary>
        /// The header is 2 sync bytes plus 1 command byte plus 4 length bytes, 7 in all.
        /// </summary>
        public const int HEADERSIZE = 7;
        public const int CRCSIZE = 2;

        public Frame(StackCommand command, byte[] payload)
        {
            Command = command;
            // A null payload becomes empty, so the frame reports a payload length of 0.
            Payload = payload ?? new byte[0];
        }

        public StackCommand Command { get; }
        public byte[] Payload { get; }

        public static byte[] Wrap(byte[] payload, StackCommand command)
        {
            payload = payload ?? new byte[0];
            using (var ms = new MemoryStream(HEADERSIZE + payload.Length + CRCSIZE))
            {
                ms.WriteByte(SYNC0);
                ms.WriteByte(SYNC1);
                ms.WriteByte((byte)command);
                ms.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                ms.Write(payload, 0, payload.Length);
                var bytes = ms.ToArray();
                // ToArray takes the bytes written so far. The CRC starts at offset 2, skipping the
                // sync pair, so for an empty payload it covers 5 bytes.
                var crc = Crc16(bytes, 2, bytes.Length - 2);
                ms.WriteByte((byte)(crc & 0xFF));
                ms.WriteByte((byte)(crc >> 8));
                return ms.ToArray();
            }
        }

        public static byte[] GetCommand(StackCommand command)
        {
            // A frame without payload is 9 bytes: the 7 header bytes plus the 2 CRC bytes.
            return Wrap(null, command);
        }

        /// <summary>
        /// Text command for the module console, e.g. "RST;" or "FREQ 50.2;" (ASCII).
        /// </summary>
        public static byte[] ConsoleCommand(string command)
        {
            return Wrap(Encoding.ASCII.GetBytes(command), StackCommand.Console);
        }

        public static ushort Crc16(byte[] data, int offset, int count)
        {
            // Reflected CRC-16 with start value 0xFFFF and polynomial 0xA001, shifting each byte's
            // bits out from the low end.
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
