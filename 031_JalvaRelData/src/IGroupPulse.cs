namespace JalvaRel.Data
{
    /// <summary>
    /// A member of a pulse group: the sampled form it is grouped and summed by.
    /// </summary>
    public interface IGroupPulse
    {
        double[] Waveform { get; }
    }
}
