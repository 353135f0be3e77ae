/*
 * Holds one device log entry: time, device and channel, event type with subtype and value, message
 * text, and an untyped command object.
 */
using System;
using JalvaRel.Data;

namespace JalvaRel.CommonObjects {
    public class DeviceLogMessage {
        public long Id { get; set; }
        public DateTime Time { get; set; }
        public long IdDevice { get; set; }
        public Int32 Channel { get; set; }
        public SysLogEventType Type { get; set; }
        public Int32 SubType { get; set; }
        public Int32 Value { get; set; }
        public String Message { get; set; }
        public Object Command { get; set; }
    }
}
