namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// What a channel or matrix measures, and in which unit.
=======
    /// Unit and kind of the amplitudes of a PD channel or matrix.
>>>>>>> main
    /// </summary>
    public enum MeasurementType
    {
        NotSet,
<<<<<<< HEAD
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
=======
        Decibel,
        TransformerDBuV,
        TransformerMv,
        TEV,
        CablesHF,
        UHF,
>>>>>>> main
    }
}
