/*
 * Applies the same per-channel .dat export to devices of type MDR.
 */
using JalvaRel.Data;

namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverterMDR : ElmerixConverter
    {
        public override string DeviceType => "MDR";
    }
}
