using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The defects diagnosed for one PD domain.
    /// </summary>
    public class DefectDiagnosticResult
    {
        public DefectDiagnosticResult(PDDomain domain)
        {
            Domain = domain;
        }

        public PDDomain Domain { get; }
        public List<RuleDefectResult> Items { get; } = new List<RuleDefectResult>();

        public class RuleDefectResult
        {
            public RuleDefectResult(PdDefectPair pair, DefectParameters parameters)
            {
                Pair = pair;
                Parameters = parameters;
            }

            public PdDefectPair Pair { get; }
            public PdDefect Defect => Pair?.Calculation;
            public DefectParameters Parameters { get; }

            /// <summary>Share of the domain's power, percent.</summary>
            public double DefectPower { get; set; }
            /// <summary>Reliability, percent.</summary>
            public double DefectReliability { get; set; }
            public bool IsDefect { get; set; }
            public bool IsPhaseUndefined { get; set; }

            /// <summary>Degrees the zones were moved by for this result (0, 120 or 240 with triple shift).</summary>
            public double Shift { get; set; }
            public List<Rule> PassedRules { get; } = new List<Rule>();
            public List<Rule> MissedRules { get; } = new List<Rule>();
        }
    }
}
