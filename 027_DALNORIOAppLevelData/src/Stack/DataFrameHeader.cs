namespace DALNORIO.AppLevel.Data.Stack
{
    /// <summary>
    /// Header of a data frame: the id of the sensor whose files the frame carries.
    /// </summary>
    public class DataFrameHeader
    {
        public const int Size = FrameSensorId.Size;

        public DataFrameHeader(FrameSensorId sensorId)
        {
            SensorID = sensorId;
        }

        public FrameSensorId SensorID { get; }
    }
}
