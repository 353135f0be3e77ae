/*
 * Applies the same per-channel .dat export to devices of type PDAnalyzer3.
 */
using JalvaRel.Data;

namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverterPDA3 : ElmerixConverter
    {
        public override string DeviceType => "PDAnalyzer3";
    }
}
