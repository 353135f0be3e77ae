/*
 * Computes a partial-discharge alarm factor per channel from the first output of subsystem 2 and
 * the first output of subsystem 4. Each channel's factor drops in proportion to the product of the
 * two alarm values and is stored under PD.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    internal class PdAlarmFactorProcessor : BaseAlatmFactorProcessor
    {
        #region IAlarmFactorProcessor

        public override string Key
        {
            get { return "PD"; }
        }

        public override int Oder
        {
            get { return 5; }
        }

        public bool CanBeUsedForPdType(long subsystemId)
        {
            if (subsystemId == 2)
            {
                return true;
            }
            return false;
        }

        public bool CanBeUsedForTrend(long subsystemId)
        {
            if (subsystemId == 4)
            {
                return true;
            }
            return false;
        }

        public override bool CanBeUsedForSubsystem(long subsystemId)
        {
            return CanBeUsedForPdType(subsystemId) || CanBeUsedForTrend(subsystemId);
        }

        public override void Process(IEnumerable<MOutput> output, AlarmFactorContext context)
        {
            MOutput pd = output.FirstOrDefault(o => CanBeUsedForPdType(o.Input.Subsystem.ExternalId));
            MOutput trend = output.FirstOrDefault(o => CanBeUsedForTrend(o.Input.Subsystem.ExternalId));

            // Channels come from the AlarmFactors keys of every output passed in, not only the two
            // selected ones. A channel that a selected output lacks reads as 0.
            foreach (uint channel in output.SelectMany(o => o.AlarmFactors.Keys).Distinct())
            {
                double pdAlarm = 0, trendAlarm = 0;
                double trendFactor = 1;
                if (pd != null)
                {
                    pd.AlarmFactors.TryGetValue(channel, out pdAlarm);
                }
                if (trend != null)
                {
                    trend.AlarmFactors.TryGetValue(channel, out trendAlarm);
                }

                // trendFactor stays 1, so the middle term is 0. Example: pdAlarm 1 and trendAlarm
                // 0.5 give 1 - 0.1 = 0.9, and if either is 0 the value is 1.
                double value = 1 - 0.1 * (1 - trendFactor) - 0.2 * pdAlarm * trendAlarm;
                context.SetState(Key, channel, value);
                context.EntryCount++;
            }
        }
        #endregion
    }
  
}
