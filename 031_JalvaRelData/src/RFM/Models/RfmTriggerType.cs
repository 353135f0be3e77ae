namespace JalvaRel.Data.RFM.Models
{
    /// <summary>
    /// What started a reflectogram record: a PD pulse, or the scan pulse the device sent itself.
    /// </summary>
    public enum RfmTriggerType
    {
        Pulse,
        ScanPulse
    }
}
