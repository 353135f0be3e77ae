namespace JalvaRel.Data
{
    /// <summary>
    /// What the PD data of any device tells without its pulse type: how the device synchronises to the mains (datasets
    /// of different sync types cannot be compared in time).
    /// </summary>
    public interface IPdDevice
    {
        int SyncType { get; }
    }
}
