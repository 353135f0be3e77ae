namespace RENVITOR.DataReader.Standard
{
    /// <summary>
    /// The amplitude spectrum of a vibration waveform: bin i lies at i × SpectrumStep Hz.
    /// </summary>
    public class VibrationSpectrumSet
    {
        public double SpectrumStep { get; set; }

        /// <summary>
        /// Acceleration amplitude of each bin, in the waveform's unit.
        /// </summary>
        public double[] Acceleration { get; set; }
    }
}
