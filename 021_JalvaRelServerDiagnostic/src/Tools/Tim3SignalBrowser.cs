/*
 * Base plugin for its own device type, with location display off.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class Tim3SignalBrowser : BasePDProwserPlugin
    {
        public override bool IsLocationEnabled => false;

        public override string DeviceType => "TIM3";
    }
}
