using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Data
{
    /// <summary>
    /// Repacks the pulse blocks (type 1) of GIS-DM datasets into their compact form.
    /// </summary>
    public static class GisDmPulseConverter
    {
        /// <summary>
        /// The block (GisDmPulseBlock, either format) in the column format, whose like values lie side by side and pack
        /// far better; a block that cannot be read throws (callers keep it as it came).
        /// </summary>
        public static byte[] RepackPulseBlock(byte[] block)
        {
            return GisDmPulseBlock.Read(block).ToColumns();
        }
    }
}
