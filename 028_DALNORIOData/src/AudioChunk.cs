/*
 * Holds one buffer of 16-bit samples produced by AudioConverter.
 */
namespace DALNORIO.Data
{
    public class AudioChunk
    {
        public short[] Raw { get; set; }
    }
}
