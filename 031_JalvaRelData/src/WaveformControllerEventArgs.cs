using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// One polled pulse group: its latest pulse, how many pulses it holds and the sample step.
    /// </summary>
    public class WaveformControllerEventArgs : EventArgs
    {
        public int Id { get; set; }
        public int DetectorId { get; set; }
        public int GroupId { get; set; }
        public int Count { get; set; }
        public byte Channel { get; set; }
        public double Dt { get; set; }
        public double[] Source { get; set; }
    }
}
