namespace Privilix.Portable.Calibration
{
    /// <summary>
    /// Режим калибровки терминала.
    /// </summary>
    public enum CalibrationMode: byte
    {
        /// <summary>
        /// Backed by byte, so stored or transmitted values must stay within 0 to 255, and the
        /// explicit numbers must not change.
        /// </summary>
        Runtime = 0,

        OneByOne = 1
    }
}
