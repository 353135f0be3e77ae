namespace JalvaRel.Location
{
    /// <summary>
    /// A sensor the designer offers for placing, with its display name.
    /// </summary>
    public class SensorId
    {
        public uint Channel { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
