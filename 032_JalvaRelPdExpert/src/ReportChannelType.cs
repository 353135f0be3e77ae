namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The sensor kind of a channel in a report (its wording differs).
    /// </summary>
    public enum ReportChannelType
    {
        HF,
        UHF
    }
}
