namespace netExtensionLib.Wavelet.Utils
{
    /// <summary>
    /// A pulse CWTSignalProcessor.FindPulses found: where its peak lies (in samples, between samples when the peak
    /// does), its filtered amplitude (signed; Amp is its size) and whether it is the main, strongest pulse.
    /// </summary>
    public class PulseSubdvisionResult
    {
        public double ActualTime { get; set; }

        public double Magnitude { get; set; }

        public bool IsMainCluster { get; set; }

        /// <summary>
        /// How strong the pulse is whatever its sign: |Magnitude| (the strongest is the main pulse).
        /// </summary>
        public double Amp => System.Math.Abs(Magnitude);
    }
}
