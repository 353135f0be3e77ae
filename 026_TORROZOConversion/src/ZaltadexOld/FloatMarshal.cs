/*
 * Converts between float and 4-byte arrays with BitConverter in machine byte order, writing NaN as
 * four 0xFF bytes; ToFloat reads the first four bytes.
 */
using System;

namespace TORROZO.Conversion.ZaltadexOld
{
    [Obsolete]
    public static class FloatMarshal
    {
        public static byte[] ToBytes(this float value)
        {
            if (float.IsNaN(value))
            {
                return new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
            }
            else return BitConverter.GetBytes(value);
        }

        public static float ToFloat(this byte[] data)
        {
            return BitConverter.ToSingle(data, 0);
        }
    }
}
