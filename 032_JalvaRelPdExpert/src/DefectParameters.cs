namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Parameters a defect was found with.
    /// </summary>
    public class DefectParameters
    {
        public DefectParameters(PdDefect defect)
        {
            Defect = defect;
        }

        public PdDefect Defect { get; }
    }
}
