namespace JalvaRel.Data
{
    /// <summary>
    /// A dataset block that is neither header, pulses, setup nor matrix, handed to a signal handler as it is.
    /// </summary>
    public class SignalHandlerDataBlock
    {
        public SignalHandlerDataBlock()
        {
        }

        public SignalHandlerDataBlock(byte[] data, int type)
        {
            Data = data;
            Type = type;
        }

        public int Type { get; set; }

        public byte[] Data { get; set; }
    }
}
