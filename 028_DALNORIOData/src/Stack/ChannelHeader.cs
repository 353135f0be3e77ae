namespace DALNORIO.Data.Stack
{
    /// <summary>
    /// Amplitude range of a channel payload: codes 1..65535 span Min..Max in Units.
    /// </summary>
    public struct ChannelHeader
    {
        public ushort ChannelID;
        public float Min;
        public float Max;
        public UnitOfAmplitude Units;

        public static ChannelHeader Create()
        {
            return new ChannelHeader { Units = UnitOfAmplitude.dB };
        }
    }
}
