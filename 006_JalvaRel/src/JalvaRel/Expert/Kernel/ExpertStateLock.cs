using System;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// A state set on a channel by a user (State above 0), or the release of such a lock (State 0 or less).
    /// </summary>
    public sealed class ExpertStateLock
    {
        public int State { get; set; }
        public uint Channel { get; set; }
        public string Caller { get; set; }
        public string Comment { get; set; }
        public DateTime Time { get; set; }
    }
}
