namespace JalvaRel.Data
{
    /// <summary>
    /// Trigger window of a waveform capture (amplitude in volts or phase in degrees).
    /// </summary>
    public class WaveformWindow
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double MaxAvailable { get; set; }

        /// <summary>
        /// Degrees 0..360 onto 0..scale, clamped: 180 with scale 255 gives 127.5.
        /// </summary>
        public static double PhaseTo(double degrees, int scale)
        {
            var v = degrees / 360.0 * scale;
            if (v < 0) return 0;
            if (v > scale) return scale;
            return v;
        }
    }
}
