namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// How a PRPD image in a report is drawn.
    /// </summary>
    public sealed class PRPDSettings
    {
        public bool AmplitudeInNanoculons { get; set; }
    }
}
