namespace JalvaRel.Server.Diagnostic.Charts.Objects
{
    /// <summary>
    /// One PD channel of a device offered for location (Index as the PD data numbers it).
    /// </summary>
    public class DeviceLocationChannel
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }

        public override string ToString() => Name;
    }
}
