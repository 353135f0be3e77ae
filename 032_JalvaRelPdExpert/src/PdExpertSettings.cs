using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Settings of the PD expert's classification: the classifier, the mappings from its classes to
    /// defects, and further classifiers with their own mappings.
    /// </summary>
    public class PdExpertSettings
    {
        public ClassifierSettings ClassifierSettings { get; set; }
        public List<PatternTypeMapping> ClassifierMappings { get; set; } = new List<PatternTypeMapping>();
        public List<PdExpertSettings> AdditionalClassifiers { get; set; } = new List<PdExpertSettings>();

        /// <summary>
        /// This entry and every additional one that has a classifier.
        /// </summary>
        public IEnumerable<PdExpertSettings> GetAllSettings()
        {
            if (ClassifierSettings != null)
                yield return this;
            if (AdditionalClassifiers == null)
                yield break;
            foreach (var s in AdditionalClassifiers)
                if (s?.ClassifierSettings != null)
                    yield return s;
        }
    }
}
