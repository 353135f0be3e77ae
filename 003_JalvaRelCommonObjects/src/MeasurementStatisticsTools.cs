/*
 * Builds a per-device snapshot of measurement health and hands it out through a cache that is
 * rebuilt at most about once a minute. GetStatisticsAsync is the entry point: it returns the
 * cached CurrentStats while it is younger than one minute, and otherwise runs GetStatistics on a
 * thread-pool task and stores the result. GetStatistics gathers the active, non-virtual devices
 * and keeps the worst expert state seen for each channel. It also asks the registered
 * channel-count plugins for the number of enabled channels, then stamps each device with the last
 * state of its faulted-device message.
 */
namespace JalvaRel.CommonObjects
{
    using JalvaRel.CommonInterfaces;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public static class MeasurementStatisticsTools
    {
        internal static MeasurementStatisticsCollection CurrentStats { get; set; }

        public static async Task<MeasurementStatisticsCollection> GetStatisticsAsync()
        {
            if (CurrentStats != null)
            {
                // The age is measured against the collection's own Time, so a snapshot 59 seconds
                // old is reused and one 61 seconds old is rebuilt.
                if ((DateTime.Now - CurrentStats.Time).TotalMinutes < 1.0)
                {
                    return CurrentStats;
                }
            }
            CurrentStats = await Task.Run(() => MeasurementStatisticsTools.GetStatistics());
            return CurrentStats;
        }

        private static MeasurementStatisticsCollection GetStatistics()
        {
            var statisticsCollection = new MeasurementStatisticsCollection();
            foreach (Device item in from d in DataSourceAdapter.Current.GetRootObjects().SelectMany((GeoObject d) => d.GetInternalDevices())
                                    where !d.IsVirtual && d.IsActive
                                    select d)
            {
                statisticsCollection.Items.Add(new MeasurementStatistics()
                {
                    DeviceKey = item.DeviceUniqueNumber,
                    DeviceType = item.DeviceType,
                    DeviceId = item.Id
                });
            }
            // With no eligible devices, the expert-state and message queries are skipped entirely.
            if (statisticsCollection.Items.Count == 0)
            {
                return statisticsCollection;
            }
            IEnumerable<IExpertState> states = DataSourceAdapter.Current.GetExpertStates((
                from r in statisticsCollection.Items
                select r.DeviceKey).Distinct<long>().ToArray<long>());
            // Expert states are grouped by device number and inner-joined to the items, so a
            // device without any state gets neither a channel count nor channels here.
            foreach (var entry in from a in statisticsCollection.Items
                                  join b in states.GroupBy((IExpertState e) => e.DeviceUniqueNumber)
                                  on a.DeviceKey equals b.Key
                                  select new { R = a, States = b })
            {
                var currentPlugin = CountPlugins.FirstOrDefault<IInternalChannelCount>((IInternalChannelCount predicate) => predicate.DeviceType == entry.R.DeviceType);
                if (currentPlugin != null)
                {
                    entry.R.InternalChannelCount = currentPlugin.GetEnabledChannels(entry.R.DeviceKey);
                }
                foreach (var state in entry.States.Where<IExpertState>((IExpertState j) => j.Channel.HasValue))
                {
                    // Only the highest State is kept for each channel, and the first state's Time
                    // is retained: for channel 3 with states 1 then 2, the entry ends with State 2
                    // and the time of the state-1 record.
                    var newItem = entry.R.Channels.FirstOrDefault<ChannelStatistics>((ChannelStatistics j) => j.Channel == state.Channel.Value);
                    if (newItem == null)
                    {
                        newItem = new ChannelStatistics()
                        {
                            Channel = state.Channel.Value,
                            State = state.State,
                            Time = state.Time
                        };
                        entry.R.Channels.Add(newItem);
                    }
                    else if (state.State > newItem.State)
                    {
                        newItem.State = state.State;
                    }
                }
            }
            // Messages from the whole time range selected by FautedByDevice are joined on
            // DeviceId; when a device has several, the last one in join order decides DeviceState.
            foreach (var faulted in statisticsCollection.Items.Join(DataSourceAdapter.Current.GetMessageRange(DateTime.MinValue, DateTime.MaxValue, MessageQuerySettings.FautedByDevice, new long[0]), (MeasurementStatistics a) => a.DeviceId, (Message b) => b.DeviceId, (MeasurementStatistics a, Message b) => new { R = a, M = b }))
            {
                faulted.R.DeviceState = faulted.M.LastState.State;
            }
            return statisticsCollection;
        }

        /// <summary>
        /// Only devices whose DeviceType matches a plugin listed here get InternalChannelCount
        /// filled.
        /// </summary>
        internal static IInternalChannelCount[] CountPlugins { get; } =
        {
            new CDMChannelCount()
        };

    }
}
