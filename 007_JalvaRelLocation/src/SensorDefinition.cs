namespace JalvaRel.Location
{
    /// <summary>
    /// A sensor placed on a route node: a channel of the device and the sensor's key.
    /// </summary>
    public class SensorDefinition
    {
        public uint Channel { get; set; }

        public string Key { get; set; }

        public bool IsEnabled { get; set; } = true;
    }
}
