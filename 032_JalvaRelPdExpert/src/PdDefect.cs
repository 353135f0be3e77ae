namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A recognised defect: its pattern id, name, description, severity and four phase zones
    /// (two around each half-period).
    /// </summary>
    public class PdDefect
    {
        public PdDefect()
        {
            Zones = new PdDefectZone[4];
            for (int i = 0; i < Zones.Length; i++)
                Zones[i] = new PdDefectZone();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PdDefectSeverity Severity { get; set; }
        public PdDefectZone[] Zones { get; }

        public override string ToString() => $"{Name} ({Severity})";
    }
}
