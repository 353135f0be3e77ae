/*
 * A chart point whose X is its DateTime in ticks, so SChart can turn X back into a time for its
 * labels.
 */
using System;

namespace netExtensionLib.Charting
{
    public class STimePoint : ISPoint
    {
        private DateTime _time;
        public STimePoint(DateTime x, double y)
        {
            _time = x;
            Y = y;
        }

        public DateTime Time { get => _time; set => _time = value; }
        public double X => _time.Ticks;
        public double Y { get; private set; }
    }
}
