using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Turns a classifier's class into a reported defect: one class may have several mappings of
    /// different levels (0 no defect, 1 defect, 2 dangerous), each with thresholds per usage.
    /// </summary>
    public class PatternTypeMapping
    {
        public int Id { get; set; }
        /// <summary>The classifier's class name.</summary>
        public string Class { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Level { get; set; }
        public List<PatternTypeThreshold> Thresholds { get; set; } = new List<PatternTypeThreshold>();

        /// <summary>
        /// A mapping without thresholds serves every usage; otherwise one of its thresholds must
        /// be for this usage or for All.
        /// </summary>
        public bool EnabledForUsage(ExpertUsage usage)
        {
            if (Thresholds == null || Thresholds.Count == 0)
                return true;
            return Thresholds.Any(t => t.Usage == usage || t.Usage == ExpertUsage.All);
        }

        public override string ToString() => $"{Name} ({Class}, level {Level})";
    }
}
