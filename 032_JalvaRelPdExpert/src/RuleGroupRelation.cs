namespace JalvaRel.PdExpert
{
    /// <summary>
    /// How the rules of a group combine: all must pass, or any one.
    /// </summary>
    public enum RuleGroupRelation
    {
        And,
        Or,
    }
}
