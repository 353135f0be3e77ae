using System.Collections.Generic;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// A channel's measurements in a frequency analysis.
    /// </summary>
    public class FreqAnalysisResultCollection
    {
        public List<FreqAnalysisResult> Items { get; } = new List<FreqAnalysisResult>();
    }
}
