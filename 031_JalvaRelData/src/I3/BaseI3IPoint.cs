namespace JalvaRel.Data.I3
{
    /// <summary>
    /// A sample of an I3 channel: its energy at index / samplingRate seconds.
    /// </summary>
    public class BaseI3IPoint : BaseAcousticPoint
    {
        public BaseI3IPoint(float energy, int index, float samplingRate, I3Channel owner)
            : base(energy, index, 0, owner, (int)samplingRate)
        {
            Owner3I = owner;
        }

        public I3Channel Owner3I { get; }

        public float Energy => Amplitude;
    }
}
