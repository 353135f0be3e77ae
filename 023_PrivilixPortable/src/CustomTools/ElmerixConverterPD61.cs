/*
 * Applies the same per-channel .dat export to devices of type PD61.
 */
using JalvaRel.Data;

namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverterPD61 : ElmerixConverter
    {
        public override string DeviceType => "PD61";
    }
}
