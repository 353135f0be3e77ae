using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data
{
    /// <summary>
    /// Number helpers, and byte images of marshalled (Pack = 1) structures as device and data files
    /// store them.
    /// </summary>
    public static class Extensions
    {
        public static byte[] Serialize<T>(this T value)
        {
            var size = Marshal.SizeOf(value);
            var result = new byte[size];
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, buffer, false);
                Marshal.Copy(buffer, result, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return result;
        }

        /// <summary>
        /// Reads a T from the start of data; data shorter than T throws ArgumentException.
        /// </summary>
        public static T Deserialize<T>(this byte[] data)
        {
            if (data == null || data.Length < Marshal.SizeOf(typeof(T)))
                throw new ArgumentException("Data is shorter than " + typeof(T).Name);
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Rounds to a precision chosen from the magnitude: 1234.56 gives 1235, 0.01234 gives
        /// 0.0123.
        /// </summary>
        public static double SmartRound(this double value)
        {
            double val = Math.Abs(value);
            if (val > 100)
                return Math.Round(value);
            else if (val > 10)
                return Math.Round(value, 1);
            else if (val > 0.1)
                return Math.Round(value, 2);
            else if (val > 0.01)
                return Math.Round(value, 3);
            else if (val > 0.001)
                return Math.Round(value, 4);
            else
                return Math.Round(value, 6);
        }
    }
}
