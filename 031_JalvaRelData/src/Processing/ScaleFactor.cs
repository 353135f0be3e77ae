namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// A named slowing factor of a medium (speed of light / propagation speed), e.g. SF6 1.0003 or cable 1.42.
    /// </summary>
    public class ScaleFactor
    {
        public ScaleFactor()
        {
        }

        public ScaleFactor(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public double Value { get; set; } = 1.0;

        /// <summary>
        /// Language (two-letter) the name is written in; empty for a factor of every language.
        /// </summary>
        public string Lang { get; set; }

        /// <summary>
        /// Propagation speed in the medium, m/ns.
        /// </summary>
        public double Speed => GISPulseProcessorSettings.LightSpeed / (Value > 0 ? Value : 1.0);
    }
}
