namespace JalvaRel.Data
{
    /// <summary>
    /// Which kind of PRPD pattern a classifier and its thresholds are meant for. The Auto values are
    /// resolved by the expert from the channel or matrix (HF or low-frequency).
    /// </summary>
    public enum ExpertUsage
    {
        Auto,
        AutoHfLow,
        AutoLow,
        AutoHf,
        PrpdAcoustic,
        TransformerDL,
        TransformerHF,
        TEV,
        UHF,
        Cable,
        All,
    }
}
