using System.Collections.Generic;

namespace TORROZO.Conversion
{
    /// <summary>
    /// The PD types the PD expert finds on a channel, each with its probability in percent: what a data file's
    /// pattern carries as PDTypeProbability (DatFileConverter.ConvertPRPD). Empty when nothing was found.
    /// </summary>
    public class Possibility
    {
        public Possibility(int channel)
        {
            Channel = channel;
        }

        public int Channel { get; }

        public Dictionary<PDType, byte> Value { get; } = new Dictionary<PDType, byte>();
    }
}
