/*
 * One keyed entry of a node's key/value container: raw bytes plus the time of the last write,
 * which stays DateTime.MinValue until set.
 */
using System;

namespace DALNORIO.Data
{
    public class SPDSCV
    {
        public const string PENDING_SETTINGS = "PES";
        public const string MEASUREMENT_SETTINGS = "MES";
        public string Key { get; set; }
        public byte[] Value { get; set; }
        public DateTime UpdateTime { get; set; } = DateTime.MinValue;
    }
}
