using System;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Waveform recorded in sync with the mains period.
    /// </summary>
    public class WaveformAppendixSync : Appendix
    {
        public override AppendixType Type => AppendixType.WaveformSync;
        public float[] Samples { get; set; } = new float[0];

        /// <summary>
        /// The samples as 4-byte floats.
        /// </summary>
        public byte[] ToArray()
        {
            var result = new byte[Samples.Length * sizeof(float)];
            Buffer.BlockCopy(Samples, 0, result, 0, result.Length);
            return result;
        }
    }
}
