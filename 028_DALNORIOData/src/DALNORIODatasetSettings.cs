/*
 * Per-dataset options: trend and analysis switches, a file cap, a PRPD interval and limits, and a
 * phase-controller switch, each with a default.
 */
namespace DALNORIO.Data
{
    public class DALNORIODatasetSettings
    {
        public bool Trend { get; set; } = true;
        public bool Analyze { get; set; } = true;
        public int MaxFiles { get; set; } = 32;
        public double PRPDIntervalMin { get; set; } = 15;
        public ushort PrpsLimitCycle { get; set; } = 50;
        public double? PrpdLimitSec { get; set; } = null;
        public bool PhaseControllerEnabled { get; set; } = true;
    }
}
