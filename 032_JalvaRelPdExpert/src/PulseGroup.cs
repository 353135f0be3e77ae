using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The datasets of one sensor over a span, with its largest Q02 amplitude and power.
    /// </summary>
    public class PulseGroup
    {
        public List<PulseGroupItem> Items { get; } = new List<PulseGroupItem>();

        public double Amp { get; set; }

        public double Pwr { get; set; }
    }
}
