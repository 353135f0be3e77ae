namespace DALNORIO.AppLevel.Data.Stack
{
    /// <summary>
    /// One data frame of a sensor, as published on its application's data topic (<c>$app/&lt;appkey&gt;/2/data</c>).
    /// No file of the product gives its layout; it is this one:
    /// offset 0, 8 bytes: the sensor id, least significant byte first (<see cref="FrameSensorId"/>);
    /// offset 8: the sensor's DAT files back to back, each beginning with its whole length
    /// (Int32, little-endian, the DAT header's fileLength).
    /// </summary>
    public class DataFrame
    {
        public DataFrame(DataFrameHeader header)
        {
            Header = header;
        }

        public DataFrameHeader Header { get; }
    }
}
