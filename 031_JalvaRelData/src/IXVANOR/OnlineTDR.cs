namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// One TDR pulse (volts, sampled every Owner.Dt ns) and the id of the trigger group the device put it in.
    /// </summary>
    public class OnlineTDR
    {
        public OnlineTDR(OnlineTDRCollection owner)
        {
            Owner = owner;
        }

        public OnlineTDRCollection Owner { get; }

        public int Id { get; set; }

        public double[] TDR { get; set; }
    }
}
