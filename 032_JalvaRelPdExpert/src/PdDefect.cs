using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A recognised defect: its pattern id, name, description, severity, four phase zones (two around
    /// each half-period) and the rule groups the zone parameters must pass. An inherited defect
    /// (Inherit set) takes zones and rules from the base defect of that id, shifted by its own
    /// PhaseShift.
    /// </summary>
    public class PdDefect
    {
        public PdDefect()
        {
            Zones = new PdDefectZone[4];
            for (int i = 0; i < Zones.Length; i++)
                Zones[i] = new PdDefectZone { Id = i };
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PdDefectSeverity Severity { get; set; }
        public PdDefectZone[] Zones { get; set; }

        public ObservableCollection<RuleGroup> RuleGroups { get; set; } = new ObservableCollection<RuleGroup>();

        /// <summary>
        /// Marks such as NOREPORT.
        /// </summary>
        public List<string> Tags { get; set; } = new List<string>();

        /// <summary>
        /// Id of the base defect whose zones and rules this one takes.
        /// </summary>
        public int? Inherit { get; set; }

        [XmlIgnore]
        public bool IsInheritedRule => Inherit.HasValue;

        /// <summary>
        /// Degrees the zones are moved by.
        /// </summary>
        public double PhaseShift { get; set; }

        /// <summary>
        /// Strength of the defect: the weighted power of its zones as a share of the domain's power.
        /// </summary>
        public DefectFormula DefectPower { get; set; } = new DefectFormula(1, 0, 1, 0);

        /// <summary>
        /// Reliability of the defect: the weighted power of its zones as a share of the power in all
        /// four zones.
        /// </summary>
        public DefectFormula DefectReliability { get; set; } = new DefectFormula(1, 0.5, 1, 0.5);

        /// <summary>
        /// The defect that holds the zones and rules: the base defect named by Inherit (null when
        /// baseRules has none), else this one.
        /// </summary>
        public PdDefect GetBaseDefect(IEnumerable<PdDefect> baseRules)
        {
            if (!IsInheritedRule)
                return this;
            return baseRules?.FirstOrDefault(b => b.Id == Inherit.Value);
        }

        /// <summary>
        /// A copy of the defect's own values and zones, without rule groups; it shares the tags and
        /// formulas.
        /// </summary>
        public PdDefect Clone()
        {
            var copy = (PdDefect)MemberwiseClone();
            copy.RuleGroups = new ObservableCollection<RuleGroup>();
            copy.Zones = Zones.Select(z => new PdDefectZone { Id = z.Id, Polarity = z.Polarity, PhaseRange = new PdRange(z.PhaseRange.From, z.PhaseRange.To) }).ToArray();
            return copy;
        }

        public override string ToString() => $"{Name} ({Severity})";
    }
}
