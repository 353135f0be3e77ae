namespace JalvaRel.Circuit
{
    /// <summary>
    /// A measuring channel placed on the schematic: device key, channel, phase and its position
    /// along the element.
    /// </summary>
    public class DevId
    {
        /// <summary>
        /// Device unique key.
        /// </summary>
        public uint D { get; set; }

        /// <summary>
        /// Channel of the device.
        /// </summary>
        public uint C { get; set; }

        /// <summary>
        /// Phase: 0 A, 1 B, 2 C.
        /// </summary>
        public uint P { get; set; }

        /// <summary>
        /// Distance of the sensor along the line, in metres; null takes the attachment's offset.
        /// </summary>
        public double? L { get; set; }

        /// <summary>
        /// Same device and channel.
        /// </summary>
        public bool IsEquals(DevId other)
        {
            return other != null && D == other.D && C == other.C;
        }

        public override string ToString()
        {
            return $"{D}:{C}";
        }
    }
}
