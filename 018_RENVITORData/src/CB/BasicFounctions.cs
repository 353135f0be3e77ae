/*
 * Converts between byte arrays and structures laid out by Marshal, and turns a second count into a
 * DateTime. Deserialize pins the input array so its address stays fixed while Marshal reads a
 * structure from it. Serialize goes the other way through a temporary unmanaged buffer whose size
 * comes from Marshal.SizeOf.
 */
using System;
using System.Runtime.InteropServices;

namespace RENVITOR.Data.CB
{
    public static class BasicFounctions
    {
        /// <summary>
        /// 时间偏移，单位min
        /// </summary>
        public static float TimeOffset;

        public static T Deserialize<T>(this byte[] data)
        {
            var result = Deserialize(data, typeof(T));
            // A null result from a failed marshal also fails this test, so the caller gets
            // default(T) instead of an exception.
            if (result is T)
            {
                return (T)result;
            }

            return default(T);
        }

        public static object Deserialize(this byte[] data, Type type)
        {
            var handlePtr = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // Any marshalling exception is swallowed here; the finally block still unpins the
                // array, and the method then returns null.
                return Marshal.PtrToStructure(handlePtr.AddrOfPinnedObject(), type);
            }
            catch (Exception)
            {
            }
            finally
            {
                handlePtr.Free();
            }

            return null;
        }

        public static byte[] Serialize<T>(this T str)
        {
            int rawsize = Marshal.SizeOf<T>(str);
            byte[] rawdatas = new byte[rawsize];
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            try
            {
                // false means no earlier structure in the freshly allocated buffer is destroyed
                // first.
                Marshal.StructureToPtr<T>(str, buffer, false);
                Marshal.Copy(buffer, rawdatas, 0, rawsize);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return rawdatas;
        }

        /// <summary>
        /// 计算当前秒数对应的日期
        /// </summary>
        /// <param name="secondCount"></param>
        /// <returns></returns>
        public static DateTime SecondsToTime(uint secondCount,
            int year = 2000, int month = 1, int day = 1,
            int hour = 0, int minute = 0, int second = 0)
        {
            // Counts from the given base, which is 2000-01-01 00:00:00 by default; a secondCount
            // of 90 gives 2000-01-01 00:01:30.
            var time = new DateTime(year, month, day, hour, minute, second);
            time = time.AddSeconds(secondCount);
            return time;
        }
    }
}
