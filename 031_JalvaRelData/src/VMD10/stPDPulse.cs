using System;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// A pulse of a VMD-10 PD measurement: phase (degrees), amplitude (V for HF, dBm for UHF) and arrival time (ms
    /// from the start of the measurement).
    /// </summary>
    [Serializable]
    public struct stPDPulse
    {
        public float Phase;
        public float Amplitude;
        public double Time;
    }
}
