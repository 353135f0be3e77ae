using System;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// The selected band of a RangeControl as fractions 0..1 of its width, Min not above Max.
    /// </summary>
    public class RangeEventArgs : EventArgs
    {
        public RangeEventArgs(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }
    }
}
