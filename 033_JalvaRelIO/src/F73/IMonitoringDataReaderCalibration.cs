namespace JalvaRel.IO.F73
{
    /// <summary>
    /// A reader whose device scales a channel's amplitudes by a calibration factor.
    /// </summary>
    public interface IMonitoringDataReaderCalibration
    {
        /// <summary>
        /// Multiplies the channel's calibration factor on the device by factor.
        /// </summary>
        void Calibrate(double factor, int channel);
    }
}
