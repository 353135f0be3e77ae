// Stand-in for Accord.Neuro.SigmoidFunction (Accord.NET 3.8): unipolar sigmoid, output 0..1.
using System;

namespace Accord.Neuro
{
    [Serializable]
    public class SigmoidFunction : IActivationFunction
    {
        public SigmoidFunction() : this(2) { }
        public SigmoidFunction(double alpha) { Alpha = alpha; }

        public double Alpha { get; set; }

        public double Function(double x) => 1 / (1 + Math.Exp(-Alpha * x));

        public double Derivative2(double y) => Alpha * y * (1 - y);
    }
}
