namespace JalvaRel.IO.Core
{
    /// <summary>
    /// One condition of a device (an error bit of its status, or a state a custom protocol reports).
    /// </summary>
    public class DeviceCondition
    {
        public DeviceCondition(DeviceConditionMode mode, string description, int code)
        {
            Mode = mode;
            Description = description;
            Code = code;
        }

        public DeviceConditionMode Mode { get; }

        public string Description { get; }

        /// <summary>
        /// Bit number (from 0, counted over the status registers in order) or state code.
        /// </summary>
        public int Code { get; }
    }
}
