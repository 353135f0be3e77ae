using System;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// One measurement of a channel in a frequency analysis: its time and the value of each bin.
    /// </summary>
    public class FreqAnalysisResult
    {
        public DateTime Time { get; set; }

        public double[] Values { get; set; }
    }
}
