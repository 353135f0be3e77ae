using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// One channel's data for a control of a ControlGroupControl: its matrix, its pulses (null
    /// when only the matrix was stored) and the title shown above it.
    /// </summary>
    public class GroupControlModel
    {
        public int Channel { get; set; }
        public IPdMatrix Matrix { get; set; }
        public PdChannel<IComplexPulse> Pulses { get; set; }
        public string Title { get; set; }
    }
}
