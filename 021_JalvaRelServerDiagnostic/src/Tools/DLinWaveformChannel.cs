using System.Collections.Generic;
using JalvaRel.Data.DiLin;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// A DiLin channel: its number, parameters, saved waveforms and one toggle per reflection zone id.
    /// </summary>
    public class DLinWaveformChannel
    {
        public int Channel { get; set; }

        public TReflectChannel_Ice Source { get; set; }

        public List<DLinWaveform> Waveforms { get; } = new List<DLinWaveform>();

        public List<DLinReflect> Reflect { get; } = new List<DLinReflect>();
    }
}
