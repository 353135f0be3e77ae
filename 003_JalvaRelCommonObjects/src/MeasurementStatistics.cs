/*
 * Collects channel states for each device and sums them across devices. The collection's Time is
 * fixed when the collection is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    public class MeasurementStatistics
    {
        public List<ChannelStatistics> Channels { get; } = new List<ChannelStatistics>();

        public long DeviceId { get; set; }

        public long DeviceKey { get; set; }

        public string DeviceType { get; set; }

        public int DeviceState { get; set; }

        public int? InternalChannelCount { get; set; }

        /// <summary>
        /// Количество включенных каналов.
        /// </summary>
        public int GetEnabledChannels()
        {
            // An internal count overrides the listed channels: 4 listed channels with
            // InternalChannelCount 6 gives 6.
            if (InternalChannelCount.HasValue)
                return InternalChannelCount.Value;
            return Channels.Count;
        }
        /// <summary>
        /// Количество активных каналов.
        /// </summary>
        public int GetActiveChannels()
        {
            // A channel is active when its time is less than 8 hours before the local clock. Times
            // in the future also count.
            return Channels.Where(c => (DateTime.Now - c.Time).TotalHours < 8).Count();
        }
    }

    public class MeasurementStatisticsCollection
    {
        public DateTime Time { get; } = DateTime.Now;

        public List<MeasurementStatistics> Items { get; } = new List<MeasurementStatistics>();


        public int GetEnabledChannels() => Items.Sum(i => i.GetEnabledChannels());

        public int GetActiveChannels() => Items.Sum(i => i.GetActiveChannels());

        /// <summary>
        /// Alarms counts channels with State 2, and Warnings counts those with State 1. Inactive
        /// and WithErrors count devices with DeviceState 2 and 1 respectively.
        /// </summary>
        public int Alarms() => Items.SelectMany(i => i.Channels).Count(c => c.State == 2);

        public int Warnings() => Items.SelectMany(i => i.Channels).Count(c => c.State == 1);

        public int Inactive() => Items.Count(c => c.DeviceState == 2);

        public int WithErrors() => Items.Count(c => c.DeviceState == 1);

    }

    public class ChannelStatistics
    {
        public int Channel { get; set; }

        public int State { get; set; }

        public DateTime Time { get; set; }
    }
}
