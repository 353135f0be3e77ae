namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Reads from a device of one type how many of its channels are enabled.
    /// </summary>
    public interface IInternalChannelCount
    {
        string DeviceType { get; }

        int? GetEnabledChannels(long deviceUniqueNumber);
    }
}
