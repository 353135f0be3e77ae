namespace JalvaRel.Data
{
    /// <summary>
    /// Kind of an entry of a device's system log.
    /// </summary>
    public enum SysLogEventType
    {
        DiagnosticStateChange,
    }
}
