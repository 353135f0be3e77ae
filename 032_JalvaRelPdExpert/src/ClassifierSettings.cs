using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A trained classifier: its type, its output classes, and its model (Processor) as bytes of
    /// the type named by ProcessorType.
    /// </summary>
    public class ClassifierSettings
    {
        /// <summary>Full name of the IPdClassifier type.</summary>
        public string ClassifierType { get; set; }
        public List<ClassMapping> ClassNameMappings { get; set; } = new List<ClassMapping>();
        public byte[] Processor { get; set; }
        public string ProcessorType { get; set; }
    }
}
