using System;

namespace JalvaRel.Data.RFM
{
    public class PulseGroupDetecterEventArgs : EventArgs
    {
        public PulseGroupDetecterEventArgs(double progress)
        {
            Progress = progress;
        }

        /// <summary>
        /// Share of the pulses sorted, 0..1.
        /// </summary>
        public double Progress { get; }
    }
}
