namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A channel's trend (a year) and jump (%) of PDI and Q02 as the device reported them with its last measurement;
    /// 0 where the device's alarm on that value is off.
    /// </summary>
    public class ReportChannelData
    {
        public ReportChannelData(float trendPdi, float jumpPdi, float trendQ02, float jumpQ02)
        {
            TrendPdi = trendPdi;
            JumpPdi = jumpPdi;
            TrendQ02 = trendQ02;
            JumpQ02 = jumpQ02;
        }

        public float TrendPdi { get; }

        public float JumpPdi { get; }

        public float TrendQ02 { get; }

        public float JumpQ02 { get; }

        public ReportChannelType Type { get; set; } = ReportChannelType.HF;
    }
}
