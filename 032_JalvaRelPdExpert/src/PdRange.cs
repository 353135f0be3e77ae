namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A range from From to To (phase in degrees, where From above To wraps over 360, or cell
    /// indexes).
    /// </summary>
    public class PdRange
    {
        public PdRange()
        {
        }

        public PdRange(double from, double to)
        {
            From = from;
            To = to;
        }

        public double From { get; set; }
        public double To { get; set; }

        /// <summary>
        /// Whether the phase lies in the range, the range wrapping over 360 when From is above To.
        /// </summary>
        public bool ContainsPhase(double phase)
        {
            return From <= To ? phase >= From && phase <= To : phase >= From || phase <= To;
        }

        public override string ToString() => $"{From}..{To}";
    }
}
