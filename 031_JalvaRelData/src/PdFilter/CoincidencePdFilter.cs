using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data.Processing;

namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// Drops a pulse of a source channel when a related channel saw the same discharge (a pulse within
    /// LocationUnit3D.EventWindow of its arrival) and that pulse wins by the filter's rule: it came first (the
    /// discharge is nearer to the other sensor) or it is larger (the source only picked up crosstalk).
    /// </summary>
    public class CoincidencePdFilter : IPDFilter
    {
        private readonly Func<IComplexPulse, IComplexPulse, bool> _otherWins;

        public CoincidencePdFilter(string title, Func<IComplexPulse, IComplexPulse, bool> otherWins)
        {
            Title = title;
            _otherWins = otherWins;
        }

        public string Title { get; }

        public bool IsChecked { get; set; }

        public FilterChannelRelationCollection Relations { get; set; } = new FilterChannelRelationCollection();

        public void Filter(IPdDevice<IComplexPulse> device)
        {
            var channels = device.ToDictionary(c => c.Number);
            // Decisions are taken on the states before this run, so the order of the channels does not matter.
            var dropped = new List<IComplexPulse>();
            foreach (var source in channels.Values)
            {
                foreach (var related in Relations.RelatedTo(source.Number))
                {
                    if (!channels.TryGetValue(related, out var other))
                        continue;
                    var times = other.Where(p => p.CanUsePulse()).OrderBy(p => p.TimeOfArrival).ToArray();
                    var keys = times.Select(p => p.TimeOfArrival).ToArray();
                    foreach (var pulse in source.Where(p => p.CanUsePulse()))
                    {
                        var i = Array.BinarySearch(keys, pulse.TimeOfArrival - LocationUnit3D.EventWindow);
                        if (i < 0) i = ~i;
                        for (; i < keys.Length && keys[i] <= pulse.TimeOfArrival + LocationUnit3D.EventWindow; i++)
                        {
                            if (_otherWins(pulse, times[i]))
                            {
                                dropped.Add(pulse);
                                break;
                            }
                        }
                    }
                }
            }
            foreach (var pulse in dropped)
                pulse.FilterState = FilterState.Disabled;
        }
    }
}
