using System.Collections.Generic;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// TDR settings of a live reader: whether the device records TDR pulses (ReadTdr), their trigger areas (Areas[0]
    /// positive, Areas[1] negative; set HasChanges to send them), a forced record length in samples (0: the device's),
    /// the sample period Dt (ns) and the cables the device knows per channel.
    /// </summary>
    public class OnlineTdrControl
    {
        public bool ReadTdrSupported { get; set; }

        public bool ReadTdr { get; set; }

        public TdrArea[] Areas { get; } = { new TdrArea(), new TdrArea() };

        public bool HasChanges { get; set; }

        public ushort ForceSize { get; set; }

        public double Dt { get; set; }

        public List<TdrCableInfo> CableInfo { get; } = new List<TdrCableInfo>();
    }
}
