/*
 * Evaluates one rule of a defect against the zone figures of a domain: GetValue turns each
 * RuleVariable into a number, either its constant or Factor times a figure read from the chosen
 * zone. Check compares V0 with V1, then V1 with V2 when SecondRelation is set, and ToString
 * renders the rule with the signs from GetRelationName.
 */
using System;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A condition on the zone figures of a defect: V0 FirstRelation V1, and when SecondRelation is set
    /// also V1 SecondRelation V2 (e.g. 10 &lt; ЗД1.Q02 &lt; 40). A comparison with NaN fails.
    /// </summary>
    public class Rule
    {
        public enum VariableRelation
        {
            None,
            Less,
            LessOrEqual,
            Equal,
            GreaterOrEqual,
            Greater,
        }

        /// <summary>
        /// Sort key for RuleOrderComparer, which orders rules ascending; Check does not use it.
        /// </summary>
        public int Order { get; set; }

        public RuleVariable V0 { get; set; } = new RuleVariable { Kind = RuleVariableKind.Power };

        public RuleVariable V1 { get; set; } = new RuleVariable();

        public RuleVariable V2 { get; set; } = new RuleVariable();

        public VariableRelation FirstRelation { get; set; } = VariableRelation.Greater;

        public VariableRelation SecondRelation { get; set; }

        public static double GetValue(ZoneParameters[] items, RuleVariable variable)
        {
            // A constant returns before Factor is applied, so Factor never scales it.
            if (variable.Kind == RuleVariableKind.Constant)
                return variable.Value;
            // The zone index is clamped into the array, so zone 7 on four zones reads zone 3 and
            // -1 reads zone 0; an empty array throws IndexOutOfRangeException, as the index
            // becomes 0.
            var zone = items[Math.Max(0, Math.Min(items.Length - 1, variable.Zone))];
            double value;
            switch (variable.Kind)
            {
                case RuleVariableKind.Power: value = zone.Power; break;
                case RuleVariableKind.Q02: value = zone.Q02; break;
                case RuleVariableKind.Count: value = zone.Count; break;
                case RuleVariableKind.Phase: value = zone.PowerCenter.Phase; break;
                case RuleVariableKind.Amplitude: value = zone.PowerCenter.ActualAmpValue; break;
                case RuleVariableKind.P15: value = zone.PowerCenter.PowerInRange; break;
                // Percent of the domain's power in this zone, e.g. Power 30 of TotalPower 120
                // gives 25; 0 when the total is not positive.
                case RuleVariableKind.PowerShare: value = zone.TotalPower > 0 ? 100 * zone.Power / zone.TotalPower : 0; break;
                case RuleVariableKind.TotalPower: value = zone.TotalPower; break;
                default: value = zone.TotalCount; break;
            }
            return variable.Factor * value;
        }

        public static string GetRelationName(VariableRelation relation)
        {
            switch (relation)
            {
                case VariableRelation.Less: return "<";
                case VariableRelation.LessOrEqual: return "≤";
                case VariableRelation.Equal: return "=";
                case VariableRelation.GreaterOrEqual: return "≥";
                case VariableRelation.Greater: return ">";
                default: return string.Empty;
            }
        }

        public bool Check(ZoneParameters[] items)
        {
            // V1 is read once and used on both sides: on the right of the first comparison and on
            // the left of the second.
            var v1 = GetValue(items, V1);
            if (!Compare(GetValue(items, V0), FirstRelation, v1))
                return false;
            return SecondRelation == VariableRelation.None || Compare(v1, SecondRelation, GetValue(items, V2));
        }

        private static bool Compare(double a, VariableRelation relation, double b)
        {
            switch (relation)
            {
                case VariableRelation.Less: return a < b;
                case VariableRelation.LessOrEqual: return a <= b;
                case VariableRelation.Equal: return a == b;
                case VariableRelation.GreaterOrEqual: return a >= b;
                case VariableRelation.Greater: return a > b;
                // None makes no comparison: it passes unless either value is NaN, so a
                // FirstRelation of None only checks that V0 and V1 are numbers.
                default: return !double.IsNaN(a) && !double.IsNaN(b);
            }
        }

        public override string ToString()
        {
            var text = $"{V0} {GetRelationName(FirstRelation)} {V1}";
            return SecondRelation == VariableRelation.None ? text : $"{text} {GetRelationName(SecondRelation)} {V2}";
        }
    }
}
