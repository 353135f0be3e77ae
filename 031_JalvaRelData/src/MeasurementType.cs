namespace JalvaRel.Data
{
    /// <summary>
    /// Unit and kind of the amplitudes of a PD channel or matrix.
    /// </summary>
    public enum MeasurementType
    {
        NotSet,
        Decibel,
        TransformerDBuV,
        TransformerMv,
        TEV,
        CablesHF,
        UHF,
        HF,
        TeV,
        AE,
        AC,
        PD_AC,
        PD_AV,
        LineFilter,
        CouplingCapacitor,
        Direct,
        DirectExternal,
        DirectUhf,
        Electric,
        NA,
        PlugInLeader,
        Reflected,
    }
}
