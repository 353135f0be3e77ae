namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// One pulse of a channel matched with the pulse of the same discharge on the reference
    /// channel.
    /// </summary>
    public class GisResultPair
    {
        /// <summary>
        /// Arrival time on the channel less that on the reference, in ns, times the diff factor.
        /// </summary>
        public double Difference { get; set; }
    }
}
