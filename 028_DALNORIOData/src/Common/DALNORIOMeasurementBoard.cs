namespace DALNORIO.Data.Common
{
    /// <summary>
    /// Board code of the calibration (stHeaderExtended.calibration_device_code).
    /// </summary>
    public enum DALNORIOMeasurementBoard : byte
    {
        Undefined = 0,
    }
}
