namespace JalvaRel.IO
{
    /// <summary>
    /// Gain of a device's PD input as the online readers (IMonitoringDataReader.GetGain/SetGain) report it: not read
    /// yet (_N), not supported by the device, or an invalid answer.
    /// </summary>
    public enum PDGain
    {
        _N,
        _NotSupported,
        Invalid
    }
}
