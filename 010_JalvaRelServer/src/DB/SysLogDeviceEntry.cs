/*
 * An immutable record of one system-log event for a device channel: the constructor sets every
 * value once, and get-only properties expose them, so an entry never changes after it is built.
 */
using JalvaRel.Data;
using System;

namespace JalvaRel.Server.DB
{
    public class SysLogDeviceEntry
    {
        public SysLogDeviceEntry(DateTime time, long idDevice, int channel, 
                                SysLogEventType type, int subType, int value, string message)
        {
            Time = time;
            IdDevice = idDevice;
            Channel = channel;
            Type = type;
            SubType = subType;
            Value = value;
            Message = message;
        }
        public DateTime Time { get; }
        public long IdDevice { get; }
        public int Channel { get; }
        public SysLogEventType Type { get; }

        public int SubType { get; }
        public int Value { get; }
        public string Message { get; }
    }
}
