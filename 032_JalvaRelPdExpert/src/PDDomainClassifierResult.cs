using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A classifier's answer for a PD domain and the pattern mapping it ended up as.
    /// </summary>
    public class PDDomainClassifierResult
    {
        public PDDomainClassifierResult(ClassificationResult result, PdExpertSettings settings, TransferMatrix matrix)
        {
            Result = result;
            Settings = settings;
            Matrix = matrix;
        }

        public ClassificationResult Result { get; }
        public PdExpertSettings Settings { get; }
        public TransferMatrix Matrix { get; }

        /// <summary>The mapping chosen after the thresholds (may be a lower level than classified).</summary>
        public PatternTypeMapping SelectedOrConverted { get; set; }
        public double FilterLevel { get; set; }
        public bool ThresholdsEnabled { get; set; }

        /// <summary>
        /// The candidate classes with a positive score, best first.
        /// </summary>
        public List<Info> GetInfo()
        {
            var candidates = Result?.AllClasses ?? new List<ClassificationResult>();
            return candidates
                .Where(c => c.Mapping != null && c.Value > 0)
                .OrderByDescending(c => c.Value)
                .Select(c => new Info { Name = c.Mapping.Name, Percent = c.Value * 100 })
                .ToList();
        }

        public class Info
        {
            public string Name { get; set; }
            public double Percent { get; set; }
            public bool IsMain { get; set; }

            public override string ToString() => $"{Name}: {Percent:0.0}%";
        }
    }
}
