namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// What a query to a dataset server asks for.
    /// </summary>
    public enum TransportMessageOption
    {
        Default = 0,
        Waveform = 1,
    }
}
