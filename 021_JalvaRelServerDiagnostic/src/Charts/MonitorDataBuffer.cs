using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// The live frames the online windows share, per channel (Items) and with the newest frame (Descriptor). Keep
    /// trims by the host time the frames arrived: past the trend window a frame is dropped, past the PRPD window it
    /// keeps only its values (Q02, PDI ...) for the trend. IncreaseLife makes the kept frames younger, so a pause does
    /// not age them out.
    /// </summary>
    public class MonitorDataBuffer
    {
        public ConcurrentDictionary<uint, MonitorDataBufferItem> Items { get; } = new ConcurrentDictionary<uint, MonitorDataBufferItem>();

        /// <summary>
        /// The newest frame added.
        /// </summary>
        public MonitorDataDescriptor Descriptor { get; private set; }

        /// <summary>
        /// The PRPD window, seconds.
        /// </summary>
        public double MaxKeepSeconds { get; set; } = 60;

        /// <summary>
        /// The unblocked pulses a channel holds (its frames within the PRPD window).
        /// </summary>
        public IEnumerable<BriefPulse> this[uint channel]
        {
            get
            {
                MonitorDataBufferItem item;
                if (!Items.TryGetValue(channel, out item))
                    return Enumerable.Empty<BriefPulse>();
                return item.SelectMany(f => f.Value.Pulses).Where(p => p != null && !p.IsBlocked).ToList();
            }
        }

        public void Add(uint channel, MonitorData data, DateTime timestamp, MonitorDataDescriptor descriptor)
        {
            Descriptor = descriptor;
            Items.GetOrAdd(channel, c => new MonitorDataBufferItem()).Add(timestamp, data, DateTime.Now);
        }

        public void Keep(TimeSpan prpd, TimeSpan trend)
        {
            var now = DateTime.Now;
            foreach (var item in Items.Values)
                item.Keep(now, prpd, trend);
        }

        public void IncreaseLife(TimeSpan span)
        {
            foreach (var item in Items.Values)
                item.IncreaseLife(span);
        }

        public void Clear()
        {
            Items.Clear();
            Descriptor = null;
        }

        /// <summary>
        /// The newest frame of a channel, or null.
        /// </summary>
        public MonitorData GetLast(int channel)
        {
            MonitorDataBufferItem item;
            return Items.TryGetValue((uint)channel, out item) ? item.Last() : null;
        }

        /// <summary>
        /// The newest frames of the channel and of the additional channel (those present).
        /// </summary>
        public List<MonitorData> Last(int channel, int? additional)
        {
            var result = new List<MonitorData>();
            var main = GetLast(channel);
            if (main != null)
                result.Add(main);
            if (additional.HasValue)
            {
                var second = GetLast(additional.Value);
                if (second != null)
                    result.Add(second);
            }
            return result.Count == 0 ? null : result;
        }

        /// <summary>
        /// Frames of the channel within the PRPD window (those holding pulses).
        /// </summary>
        public int ElementCont(uint channel)
        {
            MonitorDataBufferItem item;
            return Items.TryGetValue(channel, out item) ? item.Count(f => f.Value.Pulses.Count > 0) : 0;
        }

        /// <summary>
        /// Unblocked pulses of the channel within the PRPD window.
        /// </summary>
        public int PulseCont(uint channel) => this[channel].Count();
    }
}
