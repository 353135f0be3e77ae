/*
 * Treats PD71T analyzers like the base PD analyzer, additionally allowing 3D transformer location.
 */
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;

using Privilix.Portable.DataModel;


namespace Privilix.Portable.Plugins
{
    public class PD71TBrowser : PDAnalyzerBrowser
    {
        public override string DeviceType => "PD71T";
        public override bool SupportsAction(DeviceAction mode)
        {
            switch(mode)
            {
                case DeviceAction.Transformer3dLocation:
                    return true;
            }

            return base.SupportsAction(mode);
        }
    }
}
