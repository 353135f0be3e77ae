/*
 * Routes GetPdDevice to LoadDeviceData, so a packed type-3 item is unpacked before blocks are
 * selected; Toa3dAllowed stays false.
 */
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class GISDMSignalBrowser : BasePDProwserPlugin
    {
        public override string DeviceType => "GIS-DM";

        public override IPdDevice<IComplexPulse> GetPdDevice(CommonObjects.Selectors.SignalBrowserContext context)
        {
            return LoadDeviceData(context.DeviceId, context.Time);
        }
        public override bool Toa3dAllowed => false;
    }
}
