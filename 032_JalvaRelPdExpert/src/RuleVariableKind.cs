namespace JalvaRel.PdExpert
{
    /// <summary>
    /// What a rule variable reads: a constant, a figure of one zone, or a total of the domain.
    /// </summary>
    public enum RuleVariableKind
    {
        Constant,
        Power,
        Q02,
        Count,
        Phase,
        Amplitude,
        P15,
        PowerShare,
        TotalPower,
        TotalCount,
    }
}
