namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// IXVANOR-S is not in the unpacking list, so its items are used as loaded.
    /// </summary>
    public class TDMSSignalBrowser : GISDMSignalBrowser
    {
        public override string DeviceType => "IXVANOR-S";
    }
}
