namespace JalvaRel.Data
{
    /// <summary>
    /// PD setup of a device's channels as a handler reads it from a dataset: per channel whether it is on, its PD
    /// source (0 HF, 1 other), amplitude, trend and energy.
    /// </summary>
    public class PdSetupInfo
    {
        public const int DefaultChannels = 4;

        public PdSetupInfo(bool[] isEnabled, double[] pdiTrend, double period, ushort[] pdSource, double[] q02, double[] sourceAmp)
        {
            IsEnabled = isEnabled;
            PdiTrend = pdiTrend;
            Period = period;
            PDSource = pdSource;
            Q02 = q02;
            SourceAmp = sourceAmp;
            Energy = new double[isEnabled.Length];
            PDIJump = new double[isEnabled.Length];
            Q02Jump = new double[isEnabled.Length];
        }

        public bool[] IsEnabled { get; set; }

        public double[] PdiTrend { get; set; }

        /// <summary>
        /// Mains period, ms.
        /// </summary>
        public double Period { get; set; }

        public ushort[] PDSource { get; set; }

        public double[] Q02 { get; set; }

        public double[] SourceAmp { get; set; }

        public double[] Energy { get; set; }

        public double[] PDIJump { get; set; }

        public double[] Q02Jump { get; set; }

        /// <summary>
        /// A setup of DefaultChannels channels, all off and zero, at 50 Hz.
        /// </summary>
        public static PdSetupInfo GetVoid()
        {
            return new PdSetupInfo(new bool[DefaultChannels], new double[DefaultChannels], 20.0, new ushort[DefaultChannels], new double[DefaultChannels], new double[DefaultChannels]);
        }
    }
}
