/*
 * Base plugin under its own device type, with location display switched off.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class CtRelaySignalBrowser : BasePDProwserPlugin
    {
        public override bool IsLocationEnabled => false;

        public override string DeviceType => "CT-Relay";
    }
}
