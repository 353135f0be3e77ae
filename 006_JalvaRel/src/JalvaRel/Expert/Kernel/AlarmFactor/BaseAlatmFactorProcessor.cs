using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    /// <summary>
    /// Base of the alarm factor processors. By default the factors a subsystem set in its output
    /// (MOutput.SetAlarmFactor) are taken per channel; the lowest wins when several outputs give one channel.
    /// </summary>
    public abstract class BaseAlatmFactorProcessor : IAlarmFactorProcessor
    {
        public abstract int Oder { get; }

        public abstract string Key { get; }

        public abstract bool CanBeUsedForSubsystem(long subsystemId);

        public virtual void Process(IEnumerable<MOutput> output, AlarmFactorContext context)
        {
            foreach (var channel in output.Where(o => !o.IsEmpty).SelectMany(o => o.AlarmFactors).GroupBy(f => f.Key))
            {
                context.SetState(Key, channel.Key, channel.Min(f => f.Value));
                context.EntryCount++;
            }
        }
    }
}
