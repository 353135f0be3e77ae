namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// One bin of a location histogram: how many located pulses lie at Meters.
    /// </summary>
    public class PulseLineItem
    {
        public double Meters { get; set; }

        public int Count { get; set; }
    }
}
