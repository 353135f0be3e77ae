/*
 * Declares the PD72 device type on the shared PD analyzer browser.
 */
namespace Privilix.Portable.Plugins
{
    public class PD72Browser : PDAnalyzerBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "PD72";
            }
        }

        public override bool SupportsAction(Privilix.Portable.DataModel.DeviceAction mode)
        {
            // CPDLocation is turned off for PD72; other actions follow the base class.
            if (mode == Privilix.Portable.DataModel.DeviceAction.CPDLocation)
                return false;
            return base.SupportsAction(mode);
        }
    }
}
