/*
 * Turns values into fixed-size byte fields: strings become zero-padded ASCII or UTF-16 buffers,
 * dotted version text becomes four bytes, and timestamps become a long made of their digits.
 * Create builds a struct from a zero-filled buffer of the type's marshalled size. Each method
 * stands alone and none shares state.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using JalvaRel.Data;

namespace TORROZO.Conversion.Caldario
{
    public static class DatFileUtils
    {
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

        public static void Fill(this byte[] array, byte v = 255)
        {
            for (var i = 0; i < array.Length; i++) array[i] = v;
        }

        /// <summary>
        /// The timestamp string is always 17 digits, which fits in a long, so the parse succeeds;
        /// TryParse would leave 0 if it failed.
        /// </summary>
        public static long ToTORROZOTime(this DateTime t)
        {
            long.TryParse(ToTORROZOTimeString(t), out var torrozoV);
            return torrozoV;
        }

        /// <summary>
        /// The result is always len bytes: longer text is cut off, and shorter text is padded with
        /// zeros.
        /// </summary>
        public static byte[] ToASCIIBytes(this string t, int len)
        {
            var buf = new byte[len];
            if (!string.IsNullOrEmpty(t))
            {
                var src = Encoding.ASCII.GetBytes(t);
                Buffer.BlockCopy(src, 0, buf, 0, Math.Min(src.Length, buf.Length));
            }
            return buf;
        }

        public static byte[] ToUnicode(this string t, int len)
        {
            var buf = new byte[len];
            if (!string.IsNullOrEmpty(t))
            {
                var src = Encoding.Unicode.GetBytes(t);
                Buffer.BlockCopy(src, 0, buf, 0, Math.Min(src.Length, buf.Length));
            }
            return buf;
        }

        public static T Create<T>() where T : struct
        {
            var len = Marshal.SizeOf(typeof(T));
            var rs = new byte[len];
            return rs.Deserialize<T>();
        }

        internal static string ToTORROZOTimeString(DateTime value)
        {
            return string.Format("{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}{6:d3}",
                value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond);
        }
    }
}
