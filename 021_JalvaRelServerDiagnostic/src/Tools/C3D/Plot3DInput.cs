/*
 * One pulse: amplitude, period and phase, plotted as height, X and depth.
 */
namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    public class Plot3DInput
    {
        public double Amp { get; set; }
        public double Period { get; set; }
        public double Phase { get; set; }
    }
}
