namespace JalvaRel.Data
{
    /// <summary>
    /// Detection thresholds for one pattern type and amplitude unit of an imported file.
    /// </summary>
    public class Setting
    {
        public byte Type { get; set; }
        public byte Unit { get; set; }
        public double Amp { get; set; }
        public double AmpFloating { get; set; }
        public int Count { get; set; }
    }
}
