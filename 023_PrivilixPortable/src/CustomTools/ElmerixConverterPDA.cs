/*
 * Applies the same per-channel .dat export to devices of type PDAnalyzer.
 */
using JalvaRel.Data;


namespace Privilix.Portable.CustomTools
{
    public class ElmerixConverterPDA : ElmerixConverter
    {
        public override string DeviceType => "PDAnalyzer";
    }
}
