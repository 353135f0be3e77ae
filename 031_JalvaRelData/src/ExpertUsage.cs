namespace JalvaRel.Data
{
    /// <summary>
    /// Which PD expert rule set a matrix is judged by.
    /// </summary>
    public enum ExpertUsage
    {
        UHF,
        TEV,
        Cable,
        TransformerHF,
        TransformerDL
    }
}
