namespace DALNORIO.Data.Common
{
    /// <summary>
    /// Same codes as stHeader.SyncType: 0 the module's own sync, 1 the mains.
    /// </summary>
    public enum SyncType : byte
    {
        Internal = 0,
        External = 1,
    }
}
