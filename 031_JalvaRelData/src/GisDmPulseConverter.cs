using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// Repacks the pulse blocks (type 1) of GIS-DM datasets into their compact form.
    /// </summary>
    public static class GisDmPulseConverter
    {
        /// <summary>
        /// The GIS-DM pulse block layout is not part of this library: every block is refused (NotSupportedException),
        /// and callers keep the block as it came.
        /// </summary>
        public static byte[] RepackPulseBlock(byte[] block)
        {
            throw new NotSupportedException("GIS-DM pulse blocks are not repacked.");
        }
    }
}
