using System;
using System.Windows;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Edits a rule (V0 relation V1, and optionally relation V2) on copies of its variables; OK
    /// writes them back to the rule and closes with true, Cancel leaves the rule as it was.
    /// </summary>
    public partial class PdRuleWindow : Window
    {
        private readonly Rule _rule;

        public PdRuleWindow(Rule rule)
        {
            _rule = rule;
            V0 = Copy(rule.V0);
            V1 = Copy(rule.V1);
            V2 = Copy(rule.V2);
            FirstRelation = rule.FirstRelation;
            SecondRelation = rule.SecondRelation;
            InitializeComponent();
        }

        public Array Kinds => Enum.GetValues(typeof(RuleVariableKind));

        public Array Relations => Enum.GetValues(typeof(Rule.VariableRelation));

        public string[] Zones => RuleVariable.ZoneNames;

        public RuleVariable V0 { get; }
        public RuleVariable V1 { get; }
        public RuleVariable V2 { get; }
        public Rule.VariableRelation FirstRelation { get; set; }
        public Rule.VariableRelation SecondRelation { get; set; }

        private static RuleVariable Copy(RuleVariable v)
        {
            return new RuleVariable { Kind = v.Kind, Zone = v.Zone, Value = v.Value, Factor = v.Factor };
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            _rule.V0 = V0;
            _rule.V1 = V1;
            _rule.V2 = V2;
            _rule.FirstRelation = FirstRelation;
            _rule.SecondRelation = SecondRelation;
            DialogResult = true;
        }
    }
}
