using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A loaded classifier with its settings, its pattern mappings and the usages it serves.
    /// </summary>
    public class ClassifierAndSettings
    {
        public IPdClassifier Classifier { get; set; }
        public ClassifierSettings Settings { get; set; }
        public List<PatternTypeMapping> ClassifierMappings { get; set; }
        public ExpertUsage[] Usage { get; set; }
    }
}
