using System;

namespace Security
{
    /// <summary>
    /// Packs two byte arrays into one: the length of the first (4 bytes, little endian), the first,
    /// then the second. Parse is the inverse of Combine.
    /// </summary>
    public static class ByteTuple
    {
        public static byte[] Combine(byte[] first, byte[] second)
        {
            first = first ?? new byte[0];
            second = second ?? new byte[0];
            var result = new byte[4 + first.Length + second.Length];
            Array.Copy(BitConverter.GetBytes(first.Length), result, 4);
            Array.Copy(first, 0, result, 4, first.Length);
            Array.Copy(second, 0, result, 4 + first.Length, second.Length);
            return result;
        }

        /// <summary>
        /// Throws ArgumentException when the data is shorter than its length prefix says.
        /// </summary>
        public static Tuple<byte[], byte[]> Parse(byte[] data)
        {
            if (data == null || data.Length < 4)
                throw new ArgumentException("Too short for a byte tuple.", nameof(data));
            var length = BitConverter.ToInt32(data, 0);
            if (length < 0 || length > data.Length - 4)
                throw new ArgumentException("Bad byte tuple length.", nameof(data));
            var first = new byte[length];
            var second = new byte[data.Length - 4 - length];
            Array.Copy(data, 4, first, 0, length);
            Array.Copy(data, 4 + length, second, 0, second.Length);
            return Tuple.Create(first, second);
        }

        public static bool ArrayEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }
    }
}
