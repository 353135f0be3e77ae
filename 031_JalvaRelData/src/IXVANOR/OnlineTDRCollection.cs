using System.Collections.Generic;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// The TDR pulses a device recorded in one read, all sampled every Dt nanoseconds.
    /// </summary>
    public class OnlineTDRCollection
    {
        public double Dt { get; set; }

        public List<OnlineTDR> Items { get; } = new List<OnlineTDR>();
    }
}
