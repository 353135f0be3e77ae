/*
 * Reports "CDR" as the device type and otherwise keeps all behavior inherited from GisDMBrowser.
 */
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using JalvaRel.Data;

namespace Privilix.Portable.Plugins
{
    public class CDRBrowser : GisDMBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "CDR";
            }
        }
    }
}
