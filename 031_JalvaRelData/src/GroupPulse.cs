namespace JalvaRel.Data
{
    /// <summary>
    /// A pulse (or reflectogram signal) of type T in a pulse group, with the form taken from it.
    /// </summary>
    public class GroupPulse<T> : IGroupPulse
    {
        public GroupPulse(T source, double[] waveform)
        {
            Source = source;
            Waveform = waveform;
        }

        public T Source { get; }

        public double[] Waveform { get; }
    }
}
