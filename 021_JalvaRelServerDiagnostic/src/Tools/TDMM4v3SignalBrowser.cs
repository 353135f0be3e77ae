/*
 * CDM6ignalBrowser behaviour, including the type 8 and 16 extra blocks, for another device type.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class TDMM4v3SignalBrowser : CDM6ignalBrowser
    {
        public override string DeviceType => "TDMM4PDv3";
    }
}
