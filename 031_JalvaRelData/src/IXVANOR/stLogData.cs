using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// One log entry of a GIS-DM class device as its registers from 50011 show it: entry id, first and last time
    /// (Unix seconds), repeat count and event code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stLogData
    {
        public uint LogID;
        public uint TimeRaw;
        public uint LastTimeRaw;
        public uint RepeatCnt;
        public ushort LogCode;

        public static int Size => Marshal.SizeOf(typeof(stLogData));

        /// <summary>
        /// Descriptions of the event codes that are known.
        /// </summary>
        public static Dictionary<ushort, string> ErrorCodes { get; } = new Dictionary<ushort, string>();

        public string Time => ToText(TimeRaw);

        public string LastTime => ToText(LastTimeRaw);

        private static string ToText(uint seconds)
        {
            return seconds == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds).DateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
