using System;
using OxyPlot.Axes;

namespace JalvaRel.Server.Diagnostic.Tools.Charts
{
    /// <summary>
    /// An amplitude axis that is logarithmic on both sides of zero, for bipolar PD amplitudes: a
    /// value v is placed at sign(v) * log10(1 + |v|), so 0 stays at 0 and 9 and -9 sit one decade
    /// out on either side.
    /// </summary>
    public class BipolarLogAxis : LinearAxis
    {
        protected override double PreTransform(double x)
        {
            return Math.Sign(x) * Math.Log10(1 + Math.Abs(x));
        }

        protected override double PostInverseTransform(double x)
        {
            return Math.Sign(x) * (Math.Pow(10, Math.Abs(x)) - 1);
        }
    }
}
