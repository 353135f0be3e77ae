using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The RFM traces of a measurement (Packages), with the mains frequency (Hz), the samples per trace and the
    /// channel sensitivity.
    /// </summary>
    public class RFMPointData
    {
        public double Freq { get; set; }

        public int RfmPointCount { get; set; }

        public float Sens { get; set; }

        public List<RfmPackage> Packages { get; } = new List<RfmPackage>();
    }
}
