namespace JalvaRel.Data
{
    using JalvaRel.Data.IXVANOR;

    /// <summary>
    /// A pulse of a live frame channel (MonitorData): amplitude (V for HF, dBm for UHF), phase in degrees against the
    /// device's sync, and the mains period of the frame it came in. Filters block a pulse instead of removing it.
    /// </summary>
    public class BriefPulse
    {
        public BriefPulse(MonitorData owner)
        {
            Owner = owner;
        }

        public MonitorData Owner { get; }

        public double ActualAmplitude { get; set; }

        public double Phase { get; set; }

        public int SinCount { get; set; }

        public bool IsBlocked { get; set; }
    }
}
