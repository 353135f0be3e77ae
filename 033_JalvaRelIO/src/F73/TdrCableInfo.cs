namespace JalvaRel.IO.F73
{
    /// <summary>
    /// The cable a device channel is set up for: its velocity of propagation and length (m).
    /// </summary>
    public class TdrCableInfo
    {
        public uint Channel { get; set; }

        public double Vop { get; set; }

        public double Length { get; set; }
    }
}
