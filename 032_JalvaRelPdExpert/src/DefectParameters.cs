namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Parameters a defect was found with: the figures of its four zones (by zone id).
    /// </summary>
    public class DefectParameters
    {
        public DefectParameters(PdDefect defect)
        {
            Defect = defect;
        }

        public DefectParameters(PdDefect defect, ZoneParameters[] items)
            : this(defect)
        {
            Items = items;
        }

        public PdDefect Defect { get; }

        public ZoneParameters[] Items { get; }
    }
}
