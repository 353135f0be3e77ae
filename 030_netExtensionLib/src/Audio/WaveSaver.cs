/*
 * Builds a RIFF WAVE image of 16-bit mono PCM in memory: 44 header bytes followed by the samples,
 * which BinaryWriter writes little-endian. SaveToWave just writes that image to a file.
 */
using System.IO;
using System.Text;

namespace netExtensionLib.Audio
{
    /// <summary>
    /// Writes 16-bit mono PCM samples as a RIFF WAVE file.
    /// </summary>
    public static class WaveSaver
    {
        public static void SaveToWave(short[] samples, string path, double sampleRate)
        {
            File.WriteAllBytes(path, SaveToArray(samples, sampleRate));
        }

        /// <summary>
        /// The whole file: RIFF header, "fmt " chunk (PCM, 1 channel, 16 bits) and "data" chunk.
        /// </summary>
        public static byte[] SaveToArray(short[] samples, double sampleRate)
        {
            const short channels = 1, bits = 16;
            // Fractional rates are truncated: 44100.7 becomes 44100.
            var rate = (int)sampleRate;
            // Two bytes per sample: 1000 samples give 2000.
            var dataLength = samples.Length * bits / 8;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts what follows this field: 4 for WAVE, 24 for the fmt chunk,
                // 8 for the data chunk header, plus the samples.
                writer.Write(36 + dataLength);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(rate);
                // Bytes per second: 44100 × 1 × 16 / 8 = 88200.
                writer.Write(rate * channels * bits / 8);
                writer.Write((short)(channels * bits / 8));
                writer.Write(bits);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataLength);
                foreach (var sample in samples)
                    writer.Write(sample);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
