/*
 * Runs the same runtime-to-.ms repackaging on PDAnalyzer device folders.
 */
using JalvaRel.Data;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.CustomTools
{
    public class MSRTConverterPDA : MSRTConverter
    {
        public override string DeviceType => "PDAnalyzer";
    }
}
