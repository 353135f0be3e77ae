using System;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// One channel of a VMD-10 PD measurement: its number, whether it is HF, the sensor's sensitivity (nC per V) and
    /// its pulses.
    /// </summary>
    [Serializable]
    public class stPDChannelFull
    {
        public int Number { get; set; }

        public bool IsHF { get; set; }

        public float Sens { get; set; }

        public stPDPulse[] Pulses { get; set; }
    }
}
