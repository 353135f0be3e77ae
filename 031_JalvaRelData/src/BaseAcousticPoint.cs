namespace JalvaRel.Data
{
    /// <summary>
    /// Sample index of an acoustic record: its time is index / samplingRate (the channel's rate when none is given)
    /// and its phase that time in periods of the mains frequency.
    /// </summary>
    public class BaseAcousticPoint : IAcousticPoint
    {
        public BaseAcousticPoint(float amplitude, int index, float frequency, AcousticChannel owner)
            : this(amplitude, index, frequency, owner, owner?.SamplingRate ?? 0)
        {
        }

        public BaseAcousticPoint(float amplitude, int index, float frequency, AcousticChannel owner, int samplingRate)
        {
            Amplitude = amplitude;
            Owner = owner;
            var time = samplingRate > 0 ? (double)index / samplingRate : index;
            Time = (float)time;
            Phase = time * frequency * 360 % 360;
        }

        public AcousticChannel Owner { get; }

        public float Amplitude { get; }

        public float Time { get; }

        public double Phase { get; }
    }
}
