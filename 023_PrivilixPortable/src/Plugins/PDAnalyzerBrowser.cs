/*
 * Reports "PDAnalyzer" as the device type and otherwise keeps everything inherited from
 * GisDMBrowser.
 */
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using JalvaRel.Data;

namespace Privilix.Portable.Plugins
{
    public class PDAnalyzerBrowser : GisDMBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "PDAnalyzer";
            }
        }
    }
}
