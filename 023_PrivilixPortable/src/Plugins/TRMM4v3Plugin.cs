/*
 * Runs TDMM4PDv3 devices entirely through the CDM-6/15/30/45 plugin behaviour.
 */
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.Plugins
{
    public class TRMM4v3Plugin : CDM6153045Plugin
    {
        public override string DeviceType => "TDMM4PDv3";
    }
}
