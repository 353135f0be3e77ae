/*
 * Plain progress state of a measurement; no code here links its flags to Progress.
 */
namespace Privilix.Portable.DataModel
{
    public class MeasureProgressInfo
    {
        public bool HasResult { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDone { get; set; }
        public double Progress { get; set; }
    }
}
