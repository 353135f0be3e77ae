namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// Ids of the header parameters of a GIS-DM family measurement, the same ids the other PD browsers give their
    /// parameters (HF 0-2, UHF 100-101, trends 500, jumps 600, pulses 700, environment 2001-2002), so that trends
    /// and reports join them.
    /// </summary>
    public enum ParameterNames
    {
        HF_PDI = 0,
        HF_Q02 = 1,
        HF_Q02_mV = 2,
        UHF_PDI = 100,
        UHF_Q02 = 101,
        HF_PDI_Trend = 500,
        HF_Q02_Trend = 501,
        HF_PDI_Jump = 600,
        HF_Q02_Jump = 601,
        Pps = 700,
        Temperature = 2001,
        Humidity = 2002
    }
}
