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
    }
}
