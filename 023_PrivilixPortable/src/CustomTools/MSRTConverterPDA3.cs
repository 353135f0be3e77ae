/*
 * Runs the same runtime-to-.ms repackaging on PDAnalyzer3 device folders.
 */
using JalvaRel.Data;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.CustomTools
{
    public class MSRTConverterPDA3 : MSRTConverter
    {
        public override string DeviceType => "PDAnalyzer3";
    }
}
