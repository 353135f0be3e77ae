/*
 * Another device type served by unchanged CDM6ignalBrowser behaviour.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class TDMM8OVMSignalBrowser : CDM6ignalBrowser
    {
        public override string DeviceType => "TDMM8OVM";
    }
}
