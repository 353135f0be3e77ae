/*
 * Base plugin that loads device settings along with the raw data and has location display off.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class TDMM4PDSignalBrowser : BasePDProwserPlugin
    {

        public override bool IsLocationEnabled => false;
        public override bool SetupNeeded => true;

        public override string DeviceType => "TDMM4PDv2";
    }
}
