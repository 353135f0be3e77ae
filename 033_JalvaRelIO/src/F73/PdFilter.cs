namespace JalvaRel.IO.F73
{
    /// <summary>
    /// The pulse filter slots of a channel: the source chosen for each slot and whether it is on.
    /// </summary>
    public class PdFilter
    {
        public PdFilter(ushort[] sources, byte[] enabled)
        {
            Selected = new int[sources.Length];
            Enabled = new bool[sources.Length];
            for (int i = 0; i < sources.Length; i++)
            {
                Selected[i] = sources[i];
                Enabled[i] = enabled[i] != 0;
            }
        }

        public int[] Selected { get; }

        public bool[] Enabled { get; }

        /// <summary>
        /// 1 when slot i is on, else 0, as the setup block stores it.
        /// </summary>
        public byte GetEnabled(int i) => Enabled[i] ? (byte)1 : (byte)0;
    }
}
