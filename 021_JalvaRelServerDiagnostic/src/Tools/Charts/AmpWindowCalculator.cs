using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Tools.Charts
{
    /// <summary>
    /// Pulse rate of a PRPD: pulses per second of the measurement of their channel.
    /// </summary>
    public static class AmpWindowCalculator
    {
        /// <summary>
        /// The pulses (with onlyValid, only those that pass the filters) over the measurement
        /// length in seconds of the first pulse's channel; the plain count when that length is not
        /// positive. 100 valid pulses of a 2 s measurement give 50.
        /// </summary>
        public static double CalculatePulseCount(IEnumerable<IComplexPulse> pulses, bool onlyValid)
        {
            var list = pulses.Where(p => !onlyValid || p.CanUsePulse()).ToList();
            var length = pulses.FirstOrDefault()?.Owner?.MeasureLength ?? 0;
            return length > 0 ? list.Count / length : list.Count;
        }
    }
}
