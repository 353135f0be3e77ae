using OxyPlot;

namespace Jalvarel.Expert.Kernel.Tools
{
    /// <summary>
    /// Colours of the rendered charts: backgrounds, axis text and the line.
    /// </summary>
    public class PRPDRendererColorSettings
    {
        public static PRPDRendererColorSettings Default { get; } = new PRPDRendererColorSettings();

        public OxyColor Background { get; set; } = OxyColors.White;
        public OxyColor PlotAreaBackground { get; set; } = OxyColors.White;
        public OxyColor XAxisTextColor { get; set; } = OxyColors.Black;
        public OxyColor YAxisTextColor { get; set; } = OxyColors.Black;
        public OxyColor SinLine { get; set; } = OxyColors.Blue;
    }
}
