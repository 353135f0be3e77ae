using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data
{
    /// <summary>
    /// Byte images of sequential structs (Marshal layout), used for device and file headers.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Reads a T from the start of data; data must hold at least Marshal.SizeOf(T) bytes.
        /// </summary>
        public static T Deserialize<T>(this byte[] data) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            if (data == null || data.Length < size)
                throw new ArgumentException($"{typeof(T).Name} needs {size} bytes", nameof(data));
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

        public static byte[] Serialize<T>(this T value) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var data = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }
    }
}
