namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Stored as a byte. HF and UHF are fixed at 0 and 1, and PD continues from 2. The rest follow
    /// in order, so add new members only at the end.
    /// </summary>
    public enum MeasureType : byte
    {
        HF = 0,
        UHF = 1,

        /// <summary>
        /// This member is implicitly 2, and every later member counts up from here.
        /// </summary>
        PD,//ЧР

        Acoustyc,//Акустика
        /// <summary>
        /// None is not 0 here, so a default MeasureType value is HF, not None.
        /// </summary>
        None,

        Default,
        Spectrum,

        HFUHF,
        Settings,
        TEV,
        TEVAC,
        EL,
        DIEL,

        Rec,

        RFCT,
        TDR,
        HFTDR,

        LFHF,
        /// <summary>
        /// Локализация места повреждения.
        /// </summary>
        Loc,
        LFPRPD,
        dBAE,
        /// <summary>
        /// Add new types after this member so the stored values of existing types do not shift.
        /// </summary>
        Test,
        // Named by the device tree dialog and the PD report; added at the end so the stored values stay.
        EMI,
        ZoneHF
    }
}
