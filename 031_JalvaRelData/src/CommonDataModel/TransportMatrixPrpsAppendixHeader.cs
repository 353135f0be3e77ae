namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// How many pulses the device counted over how many periods (MaxCycle) for a channel's PRPS.
    /// </summary>
    public class TransportMatrixPrpsAppendixHeader
    {
        public int ActualPulseCount { get; set; }

        public int MaxCycle { get; set; }
    }
}
