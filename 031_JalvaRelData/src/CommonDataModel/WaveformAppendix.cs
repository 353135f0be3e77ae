using System.Collections.Generic;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Waveforms recorded with a dataset.
    /// </summary>
    public class WaveformAppendix : Appendix
    {
        public override AppendixType Type => AppendixType.Waveform;
        public List<WaveformAppendixItem> Waveform { get; } = new List<WaveformAppendixItem>();
    }
}
