namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// How the arrival time of a pulse is taken: from the raw form, the raw and the filtered form, the raw form and
    /// its wavelet transform, the wavelet transform alone, or the time of arrival the device measured.
    /// </summary>
    public enum TimeDetermineType
    {
        Raw,
        RawAndFiltered,
        RawAndCWT,
        CWT,
        TOA
    }
}
