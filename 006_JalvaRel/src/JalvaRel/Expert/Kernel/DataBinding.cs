namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// One bound signal of a device type: the channel it serves, the register (Signal) it is read from and how.
    /// </summary>
    public sealed class DataBinding
    {
        public string DeviceType { get; set; }

        public uint Channel { get; set; }

        public int Signal { get; set; }

        public DataBindingMode Mode { get; set; }

        /// <summary>
        /// Bit number for DataBindingMode.UshortValueBit.
        /// </summary>
        public int Parameter { get; set; }

        public int MaxChannelCount { get; set; }
    }
}
