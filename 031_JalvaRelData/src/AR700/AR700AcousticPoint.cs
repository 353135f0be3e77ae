namespace JalvaRel.Data.AR700
{
    /// <summary>
    /// A sample of an AR700 acoustic channel (mV), timed by the channel's sampling rate.
    /// </summary>
    public class AR700AcousticPoint : BaseAcousticPoint
    {
        public AR700AcousticPoint(float amplitude, int index, float frequency, AcousticChannel owner, int samplingRate)
            : base(amplitude, index, frequency, owner, samplingRate)
        {
        }
    }
}
