namespace JalvaRel.Data.CommonDataModel
{
    public class WaveformAppendixHeader
    {
        public WaveformSource Source { get; set; }
        /// <summary>
        /// Largest sample amplitude of the waveform.
        /// </summary>
        public double ActualAmpMax { get; set; }
        /// <summary>
        /// Sample interval, ns.
        /// </summary>
        public double DT { get; set; }
    }
}
