namespace JalvaRel.Data.RFM.Models
{
    /// <summary>
    /// A pulse with the pulses that followed it within the double flight of its line: the pulse itself stands for
    /// the group, SourceSum is their forms added at their delays after it.
    /// </summary>
    public class RelativePulseGroup : ComplexPulse
    {
        public RelativePulseGroup(PdChannel<IComplexPulse> owner, IComplexPulse first, double[] sourceSum)
            : base(owner, first.Phase, first.ActualAmplitude, first.ActualTimeOfArrival)
        {
            SourceSum = sourceSum;
        }

        public double[] SourceSum { get; }
    }
}
