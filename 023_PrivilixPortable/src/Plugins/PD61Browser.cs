/*
 * Declares the PD61 device type on the shared PD analyzer browser.
 */
namespace Privilix.Portable.Plugins
{
    public class PD61Browser : PDAnalyzerBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "PD61";
            }
        }
    }
}
