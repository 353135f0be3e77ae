using System;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// A state set on a device channel by a user (State above 0), or the release of such a lock (State 0 or less).
    /// </summary>
    public sealed class ExpertStateLock
    {
        public ExpertStateLock(uint channel, long deviceKey, int state)
        {
            Channel = channel;
            DeviceKey = deviceKey;
            State = state;
        }

        public uint Channel { get; }
        public long DeviceKey { get; }
        public int State { get; }
        public string Caller { get; set; }
        public string Comment { get; set; }
        public DateTime Time { get; set; }
    }
}
