/*
 * Applies the same per-channel .dat export to devices of type CDR.
 */
using JalvaRel.Data;

namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverterCDR : ElmerixConverter
    {
        public override string DeviceType => "CDR";
    }
}
