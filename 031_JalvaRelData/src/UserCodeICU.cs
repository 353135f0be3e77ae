namespace JalvaRel.Data
{
    /// <summary>
    /// Identification of the substation and of the measuring device, as data files carry it.
    /// </summary>
    public class UserCodeICU
    {
        public string SubstationName { get; set; }
        public string SubstationCode { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceSerialNo { get; set; }
        /// <summary>
        /// Versions as four dot-separated numbers, e.g. "1.0.0.0".
        /// </summary>
        public string DeviceFirmwareVersion { get; set; }
        public string StandardVersion { get; set; }
    }
}
