/*
 * Extends BaseWaveform with TransParameter, a double ratio carried alongside the samples.
 */
namespace RENVITOR.Data
{
    public class VibrationWaveform : BaseWaveform
    {
        /// <summary>
        /// 变比
        /// </summary>
        public double TransParameter { get; set; }
    }
}
