/*
 * One-byte noise filter switch: Off is 0, On is 1.
 */
namespace DALNORIO.Data.Common
{
    public enum NoiseFilter : byte
    {
        Off = 0,
        On = 1,
    }
}
