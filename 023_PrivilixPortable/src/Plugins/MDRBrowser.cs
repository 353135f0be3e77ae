/*
 * Reports "MDR" as the device type and reuses the GisDMBrowser behavior, except that online
 * testing is reported as unsupported. Every other action is answered by the base class.
 */
using Privilix.Portable.DataModel;
using JalvaRel.Data;
using Privilix.Portable.Properties;

namespace Privilix.Portable.Plugins
{
    public class MDRBrowser : GisDMBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "MDR";
            }
        }

        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.OnlineTest:
                    return false;
                default:
                    return base.SupportsAction(mode);
            }
        }
    }
}
