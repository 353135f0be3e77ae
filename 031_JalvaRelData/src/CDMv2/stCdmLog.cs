using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// One log entry of a CDM device as its registers from 1800 show it: first and last time (Unix seconds, 0 for
    /// none), how often the event came, and its code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stCdmLog
    {
        public uint TimeFirstRaw;
        public uint TimeLastRaw;
        public uint EventCount;
        public ushort Code;

        public static int Size => Marshal.SizeOf(typeof(stCdmLog));

        /// <summary>
        /// Descriptions of the event codes that are known.
        /// </summary>
        public static Dictionary<ushort, string> ErrorCodes { get; } = new Dictionary<ushort, string>();

        public DateTime? TimeFirst => ToTime(TimeFirstRaw);

        public DateTime? TimeLast => ToTime(TimeLastRaw);

        /// <summary>
        /// The first time as text (yyyy-MM-dd HH:mm:ss), empty for none.
        /// </summary>
        public string TimeFirstText() => ToText(TimeFirst);

        /// <summary>
        /// The last time as text (yyyy-MM-dd HH:mm:ss), empty for none.
        /// </summary>
        public string TimeLastText() => ToText(TimeLast);

        private static string ToText(DateTime? time)
        {
            return time?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static DateTime? ToTime(uint seconds)
        {
            return seconds == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds).DateTime;
        }
    }
}
