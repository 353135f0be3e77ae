namespace JalvaRel.Data
{
    /// <summary>
    /// What a channel or matrix measures, and in which unit.
    /// </summary>
    public enum MeasurementType
    {
        NotSet,
        HF,
        UHF,
        TEV,
        TeV,
        AE,
        AC,
        PD_AC,
        PD_AV,
        CablesHF,
        LineFilter,
        TransformerMv,
        TransformerDBuV
    }
}
