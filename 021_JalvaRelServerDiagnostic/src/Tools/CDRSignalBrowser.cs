/*
 * Uses GISDMSignalBrowser loading, with type-3 unpacking, for its own device type.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    public class CDRSignalBrowser : GISDMSignalBrowser
    {
        public override string DeviceType => "CDR";
    }
}
