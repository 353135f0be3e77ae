using System;
using System.Collections.Generic;

namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// The PD filters a viewer offers: by time of arrival and by amplitude against the related channels.
    /// </summary>
    public static class PdFilterCollection
    {
        public const string TimeOfArrival = "Time of arrival";
        public const string Amplitude = "Amplitude";

        /// <summary>
        /// New filter objects (unchecked, no relations) each call.
        /// </summary>
        public static IEnumerable<IPDFilter> GetItems()
        {
            yield return new CoincidencePdFilter(TimeOfArrival, (pulse, other) => other.TimeOfArrival < pulse.TimeOfArrival);
            yield return new CoincidencePdFilter(Amplitude, (pulse, other) => Math.Abs(other.ActualAmplitude) > Math.Abs(pulse.ActualAmplitude));
        }
    }
}
