/*
 * Byte values are Amp 0, Power 1, Count 3, AmpMax 4, Current 5 and AmpQ2 6; None uses 255, the
 * byte maximum.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    public enum RuntimeTrendContent : byte
    {
        Amp,
        Power,
        Count = 3,
        AmpMax,
        Current,
        AmpQ2,

        None = 255
    }
}
