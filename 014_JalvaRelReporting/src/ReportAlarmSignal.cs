/*
 * Plain data for one alarm reading: where it came from, its value, state code and threshold, and
 * an untyped source object.
 */
namespace JalvaRel.Reporting
{
    public class ReportAlarmSignal
    {
        public long ObjectId { get; set; }
        public long SignalId { get; set; }
        public long DeviceId { get; set; }
        public uint Channel { get; set; }
        public double Value { get; set; }
        public int State { get; set; }
        public double Threshold { get; set; }
        public object Source { get; set; }
    }
}
