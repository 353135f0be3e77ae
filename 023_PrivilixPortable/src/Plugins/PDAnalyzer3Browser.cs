/*
 * Reports "PDAnalyzer3" as the device type and otherwise inherits all browsing behavior from
 * GisDMBrowser unchanged.
 */
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Data;

namespace Privilix.Portable.Plugins
{
    public class PDAnalyzer3Browser : GisDMBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "PDAnalyzer3";
            }
        }
    }
}
