using System;
using System.Collections.Generic;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    /// <summary>
    /// Alarm factors (health index, 1 = sound, lower = worse) of one device on one object at one time,
    /// per processor key and channel.
    /// </summary>
    public sealed class AlarmFactorContext
    {
        public AlarmFactorContext(DateTime time, long objectId, long deviceKey)
        {
            Time = time;
            ObjectId = objectId;
            DeviceKey = deviceKey;
        }

        public DateTime Time { get; }

        public long ObjectId { get; }

        public long DeviceKey { get; }

        /// <summary>
        /// Number of factors the processors computed into this context.
        /// </summary>
        public int EntryCount { get; set; }

        public Dictionary<string, AlarmFactorValue> AlarmFactors { get; } = new Dictionary<string, AlarmFactorValue>();

        /// <summary>
        /// Sets the factor of a processor key on a channel; a later value replaces an earlier one.
        /// </summary>
        public void SetState(string key, uint channel, double factor)
        {
            if (!AlarmFactors.TryGetValue(key, out var value))
            {
                value = new AlarmFactorValue(key, this);
                AlarmFactors.Add(key, value);
            }
            value.Factors[channel] = factor;
        }
    }
}
