using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A group of PD pulses of one channel (one source) with its PRPD pattern, its classification
    /// and the defects diagnosed for it.
    /// </summary>
    public class PDDomain
    {
        public const int DefaultPhaseCells = 256;
        public const int DefaultAmplitudeCells = 128;

        public PDDomain(int channel, PdChannel<IComplexPulse> owner, PDMatrix matrix)
        {
            Channel = channel;
            Owner = owner;
            Matrix = matrix;
        }

        /// <summary>
        /// The pattern is counted from the given pulses.
        /// </summary>
        public PDDomain(int channel, PdChannel<IComplexPulse> owner, IEnumerable<IComplexPulse> pulses)
        {
            Channel = channel;
            Owner = owner;
            Pulses = pulses.ToArray();
            var tm = TransferMatrix.FromPulses(Pulses, owner?.IsHF ?? false, DefaultPhaseCells, DefaultAmplitudeCells, owner?.Owner?.Period ?? 0);
            Matrix = PDMatrix.Convert(tm, 0);
        }

        public int Channel { get; }
        public PdChannel<IComplexPulse> Owner { get; }
        public IComplexPulse[] Pulses { get; }
        public PDMatrix Matrix { get; }
        public PDDomainClassifierResult ClassificationResult { get; set; }
        public List<DefectDiagnosticResult> DefectDescription { get; } = new List<DefectDiagnosticResult>();
    }
}
