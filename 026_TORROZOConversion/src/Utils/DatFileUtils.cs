/*
 * Helpers for building fixed-layout records: fixed-length ASCII and UTF-16 string buffers,
 * four-byte versions from dotted text, digit-packed timestamps, and filling an array in place.
 * Create passes a zero buffer of the struct's marshalled size to Deserialize. CheckPrpb puts a
 * nonzero value into an array that is all zeros. The only shared state is the cached UTF-16
 * encoding.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using JalvaRel.Data;

namespace TORROZO.Conversion.Utils
{
    public static class DatFileUtils
    {
        private static readonly Encoding UNICODE = Encoding.Unicode;

        /// <summary>
        /// A null array, or any array that already has a nonzero byte, is left as it is; {0,0,0}
        /// becomes {100,0,0}.
        /// </summary>
        public static void CheckPrpb(this byte[] prob)
        {
            if (prob == null)
                return;

            for (var i = 0; i < prob.Length; i++)
            {
                if (prob[i] > 0)
                    return;
            }

            prob[0] = 100;
        }

        public static byte[] Get4DigitVersion(string text)
        {
            try
            {
                var data = text.Trim().Split('.').Select(i => Convert.ToByte(i)).ToArray();
                return data.Length == 4 ? data : new byte[] { 1, 0, 0, 0 };
            }
            catch
            {
                return new byte[] { 1, 0, 0, 0 };
            }
        }

        /// <summary>
        /// A null array is ignored and any exception is swallowed, so callers never see an error
        /// from this method.
        /// </summary>
        public static void Fill(this byte[] array, byte v = 255)
        {
            try
            {
                if (array == null) return;
                for (var i = 0; i < array.Length; i++) array[i] = v;
            } catch
            {
            }
        }

        public static long ToTORROZOTime(this DateTime t)
        {
            long.TryParse(ToTORROZOTimeString(t), out var torrozoV);
            return torrozoV;
        }

        public static byte[] ToASCIIBytes(this string t, int len)
        {
            var buf = new byte[len];
            if (!string.IsNullOrEmpty(t))
            {
                var src = Encoding.ASCII.GetBytes(t);
                Buffer.BlockCopy(src, 0, buf, 0, Math.Min(src.Length, len));
            }
            return buf;
        }

        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian with two bytes per char, so "AB" with len 3
        /// gives 41 00 42, and an odd len can split a char.
        /// </summary>
        public static byte[] ToUnicode(this string t, int len)
        {
            var buf = new byte[len];
            if (!string.IsNullOrEmpty(t))
            {
                var src = UNICODE.GetBytes(t);
                Buffer.BlockCopy(src, 0, buf, 0, Math.Min(src.Length, len));
            }
            return buf;
        }

        public static T Create<T>() where T : struct
        {
            var len = Marshal.SizeOf(typeof(T));
            var rs = new byte[len];
            return rs.Deserialize<T>();
        }

        /// <summary>
        /// Year, month, day, hour, minute, second and millisecond are zero-padded to 4, 2, 2, 2, 2,
        /// 2 and 3 digits, giving 17 digits with no separators.
        /// </summary>
        internal static string ToTORROZOTimeString(DateTime value)
        {
            return string.Format("{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}{6:d3}",
                value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond);
        }
    }
}
