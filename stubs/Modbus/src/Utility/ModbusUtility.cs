// Stand-in for Modbus.Utility.ModbusUtility of the NModbus4 fork: the Modbus CRC-16.
namespace Modbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>
        /// CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF), low byte first as it goes on the wire.
        /// </summary>
        public static byte[] CalculateCrc(byte[] data)
        {
            return CalculateCrc(data, 0, data.Length);
        }

        internal static byte[] CalculateCrc(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}
