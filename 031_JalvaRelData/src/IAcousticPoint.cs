namespace JalvaRel.Data
{
    /// <summary>
    /// A sample of an acoustic channel: its level, its time from the start of the record (s) and its phase in the
    /// mains period (degrees).
    /// </summary>
    public interface IAcousticPoint
    {
        AcousticChannel Owner { get; }

        float Amplitude { get; }

        float Time { get; }

        double Phase { get; }
    }
}
