namespace DALNORIO.Data.Common
{
    /// <summary>
    /// Waveform length code sent to the module (one byte): L64 = 0 ... L16384 = 8.
    /// </summary>
    public enum DALNORIOWfLen : byte
    {
        L64 = 0,
        L128 = 1,
        L256 = 2,
        L512 = 3,
        L1024 = 4,
        L2048 = 5,
        L4096 = 6,
        L8192 = 7,
        L16384 = 8,
    }
}
