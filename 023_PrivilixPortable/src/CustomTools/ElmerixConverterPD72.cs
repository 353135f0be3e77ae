/*
 * Applies the same per-channel .dat export to devices of type PD72.
 */
using JalvaRel.Data;

namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverterPD72 : ElmerixConverter
    {
        public override string DeviceType => "PD72";
    }
}
