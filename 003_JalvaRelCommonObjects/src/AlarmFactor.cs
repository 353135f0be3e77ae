/*
 * Plain data holder for one setpoint factor: a keyed value with its time, tied to an object, a
 * device key and a channel.
 */
using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Фактор для расчета уставок.
    /// </summary>
    public class AlarmFactor
    {
        public long IdObject { get; set; }
        public long DeviceKey { get; set; }
        public uint Channel { get; set; }
        public string Key { get; set; }
        public double Value { get; set; }
        public DateTime Time { get; set; }
    }
}
