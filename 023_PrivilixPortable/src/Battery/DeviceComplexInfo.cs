namespace Privilix.Portable.Battery
{
    /// <summary>
    /// Battery and GPS state of a device as one reading: the readers fill it, the battery control and the
    /// device tree show it. Two readings are compared field by field (IsEqual), so the UI is touched only
    /// when something changed.
    /// </summary>
    public class DeviceComplexInfo
    {
        public bool IsSupportingBaterry { get; set; }

        /// <summary>
        /// Charge in percent as the device reports it (not capped).
        /// </summary>
        public int Value { get; set; }

        public bool IsCharging { get; set; }

        public bool IsCharged { get; set; }

        public bool IsError { get; set; }

        /// <summary>
        /// Both battery registers read zero: the reading says nothing.
        /// </summary>
        public bool IsInvalid { get; set; }

        public bool IsGPSEnabled { get; set; }

        public bool IsGPSSupported { get; set; }

        /// <summary>
        /// The GPS icon is shown for a device that has a GPS board or reports GPS on.
        /// </summary>
        public bool ShowGps
        {
            get { return IsGPSEnabled || IsGPSSupported; }
        }

        public bool IsEqual(DeviceComplexInfo other)
        {
            return other != null
                && other.IsSupportingBaterry == IsSupportingBaterry
                && other.Value == Value
                && other.IsCharging == IsCharging
                && other.IsCharged == IsCharged
                && other.IsError == IsError
                && other.IsInvalid == IsInvalid
                && other.IsGPSEnabled == IsGPSEnabled
                && other.IsGPSSupported == IsGPSSupported;
        }
    }
}
