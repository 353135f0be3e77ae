namespace Privilix.Portable.Reporting
{
    /// <summary>
    /// Settings of a folder's PD report: the report's header and title (the folder names when empty) and closing
    /// comment; the days before the newest measurement that it covers; whether the device matrices are analysed
    /// instead of the pulses; whether not dangerous defects are listed; whether the correlation of a defect's power
    /// with temperature and humidity is told (from CorrFactorWT on) and called strong (above CorrFactorAT), and drawn;
    /// from which growth of a defect's power a year and a month it is told; and after how many days of measurements
    /// the condition and recommendations are given.
    /// </summary>
    public class PDReportSettings
    {
        public string Header { get; set; }

        public string Title { get; set; }

        public string Comment { get; set; }

        public int Days { get; set; } = 365;

        public bool UseMatrix { get; set; }

        public bool ShowNotDangerous { get; set; }

        public bool CalculateCorrelation { get; set; } = true;

        public bool DisplayCorrFactorTrend { get; set; } = true;

        public double CorrFactorWT { get; set; } = 0.3;

        public double CorrFactorAT { get; set; } = 0.7;

        public double ShowGrowRateYear { get; set; }

        public double ShowGrowRateMonth { get; set; }

        public double RecommendationsAfter { get; set; } = 30;
    }
}
