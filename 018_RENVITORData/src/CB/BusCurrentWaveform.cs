namespace RENVITOR.Data.CB
{
    /// <summary>
    /// 母路波形
    /// </summary>
    public class BusCurrentWaveform : BaseWaveform
    {
        /// <summary>
        /// 均方根
        /// </summary>
        public float RMS { get; set; }

        /// <summary>
        /// 频率
        /// </summary>
        public float Freqency { get; set; }

        /// <summary>
        /// This is a plain settable count. Nothing in this class ties it to the lengths of the
        /// reference sample arrays, so callers must keep them consistent.
        /// </summary>
        public int PointCount { get; set; }

        /// <summary>
        /// 稳定电流出现时间
        /// </summary>
        public float StableCurrentAppearTime { get; set; }

        /// <summary>
        /// 稳定电流消失时间
        /// </summary>
        public float StableCurrentDisappearTime { get; set; }

        /// <summary>
        /// 分励脱扣参考100ms的采样点
        /// </summary>
        public float[] OpeningCoilReferenceSamples { get; set; }

        /// <summary>
        /// 合闸线圈100ms的采样点
        /// </summary>
        public float[] ClosingCoilReferenceSamples { get; set; }
    }
}
