using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Thresholds of the envelope model, in bins of 2.8125°: peaks of at least PeakLevel of the
    /// highest, paired within PairTolerance of half a period; patterns of two envelopes match when
    /// their humps lie within PhaseTolerance (in the same or another third of the period) and their
    /// widths differ by at most WidthTolerance (relative).
    /// </summary>
    public class EnvelFormula
    {
        public double PeakLevel { get; set; } = 0.2;
        public int PairTolerance { get; set; } = 10;
        public int PhaseTolerance { get; set; } = 6;
        public double WidthTolerance { get; set; } = 0.5;

        /// <summary>
        /// The default thresholds; with a noise reference among the envelopes a peak must also rise
        /// above the noise reference's level relative to the highest envelope.
        /// </summary>
        public static EnvelFormula GetDefaultFormula(Envel[] envels)
        {
            var formula = new EnvelFormula();
            var max = envels.Where(e => e != null).Select(e => e.Data.Max()).DefaultIfEmpty(0).Max();
            var noise = envels.Where(e => e != null && e.Type == EnvelType.Noise).Select(e => e.Data.Max()).DefaultIfEmpty(0).Max();
            if (max > 0 && noise / max > formula.PeakLevel && noise < max)
                formula.PeakLevel = noise / max;
            return formula;
        }
    }
}
