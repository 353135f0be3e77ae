namespace JalvaRel.Lora
{
    /// <summary>
    /// One value decoded from a LoRa payload, at the signal address it is stored under.
    /// </summary>
    public class LoraAddressedData
    {
        public LoraAddressedData(uint address, double value)
        {
            Address = address;
            Value = value;
        }

        public uint Address { get; }

        public double Value { get; }
    }
}
