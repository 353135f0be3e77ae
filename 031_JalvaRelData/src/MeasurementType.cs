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

        // Units of the viewers' scales (021): electric (EMIMX), UHF (RPCMX, UHFPC, UHFR, UHFmV, UHFuV, UHFdBmV),
        // acoustic (DBAE, DBdAE), the sinusoidal test signals and the other units the plots label.
        Undefined,
        Undifined = Undefined,
        Amplitude,
        Energy,
        Flux,
        PreAmp,
        PD,
        EMIMX,
        RPCMX,
        UHFPC,
        UHFR,
        UHFmV,
        UHFuV,
        UHFdBmV,
        I3,
        DBAE,
        DBdAE,
        DBuV,
        dBmV,
        dBmV1,
        MiliVolts,
        MilliVoltsUnsigned,
        Volts,
        SCD,
        HfSin,
        UhfSin,
        UhfSinV,
        TukConnectSin,
        KgsSin,
        Goose,
        Power,

        // A live channel whose frame gives its pulses' signed peak amplitudes (the online PRPS of a non-UHF channel
        // of this type counts them bipolar).
        topLevel,
    }
}
