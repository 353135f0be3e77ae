using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Orders rules by ascending Order.
    /// </summary>
    public class RuleOrderComparer : IComparer<Rule>
    {
        public static RuleOrderComparer Current { get; } = new RuleOrderComparer();

        public int Compare(Rule x, Rule y) => (x?.Order ?? 0).CompareTo(y?.Order ?? 0);
    }
}
