/*
 * One-byte waveform start mode held by stStart.start_waveform; 0 is Disabled.
 */
namespace DALNORIO.Data.Common
{
    public enum DALNORIOWfStartType : byte
    {
        Disabled = 0,
        Default = 1,
    }
}
