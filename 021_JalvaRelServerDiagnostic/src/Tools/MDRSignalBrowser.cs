/*
 * GISDMSignalBrowser loading for its own device type, with Toa3dAllowed turned on.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class MDRSignalBrowser : GISDMSignalBrowser
    {
        public override string DeviceType => "MDR";

        public override bool Toa3dAllowed => true;
    }
}
