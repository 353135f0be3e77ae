using System;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// The pulses of a VMD-10 PD measurement (block 1, compressed and serialized like the header): the mains
    /// frequency (Hz) and each channel's pulses.
    /// </summary>
    [Serializable]
    public class stPDMeasurementFull
    {
        public float Frequency { get; set; }

        public stPDChannelFull[] Channels { get; set; }
    }
}
