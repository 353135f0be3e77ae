namespace JalvaRel.Data.Online
{
    /// <summary>
    /// A pulse of the live 3-D PRPD: amplitude in display units, phase (degrees) and the mains period it fell in.
    /// </summary>
    public class Input3D
    {
        public double Amp { get; set; }

        public float Phase { get; set; }

        public float Period { get; set; }

        /// <summary>
        /// A point the view adds itself (not a measured pulse).
        /// </summary>
        public bool IsVirtual { get; set; }
    }
}
