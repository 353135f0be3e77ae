namespace JalvaRel.Data
{
    /// <summary>
    /// Where a device's PD data came from.
    /// </summary>
    public class PdDeviceAttributes
    {
        public long DeviceId { get; set; }
    }
}
