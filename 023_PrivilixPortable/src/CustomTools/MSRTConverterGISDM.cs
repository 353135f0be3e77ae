/*
 * Runs the same runtime-to-.ms repackaging on GIS-DM device folders.
 */
using JalvaRel.Data;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.CustomTools
{
    public class MSRTConverterGISDM : MSRTConverter
    {
        public override string DeviceType => "GIS-DM";
    }
}
