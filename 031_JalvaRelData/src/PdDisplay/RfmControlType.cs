namespace JalvaRel.Data.PdDisplay
{
    /// <summary>
    /// The reflectogram view of a PD display: single reflectograms (Common, the default; the view itself reports
    /// CableControlRfm) or reflectogram groups (ResultGroup).
    /// </summary>
    public enum RfmControlType
    {
        Common,
        CableControlRfm,
        ResultGroup
    }
}
