namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// An expected arrival at the sensor: its path and its delay after the direct pulse.
    /// </summary>
    public class RfmModelResult
    {
        public RfmModelResultType Type { get; set; }

        public double Delay { get; set; }
    }
}
