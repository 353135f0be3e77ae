// Stand-in for Accord.Neuro.BipolarSigmoidFunction (Accord.NET 3.8): bipolar sigmoid, output -1..1.
using System;

namespace Accord.Neuro
{
    [Serializable]
    public class BipolarSigmoidFunction : IActivationFunction
    {
        public BipolarSigmoidFunction() : this(2) { }
        public BipolarSigmoidFunction(double alpha) { Alpha = alpha; }

        public double Alpha { get; set; }

        public double Function(double x) => 2 / (1 + Math.Exp(-Alpha * x)) - 1;

        public double Derivative2(double y) => Alpha * (1 - y * y) / 2;
    }
}
