// Stand-in for Accord.MachineLearning.VectorMachines.SupportVectorMachine<TKernel> (Accord.NET 3.8):
// a kernel machine f(x) = sum(w_i k(sv_i, x)) + b.
using System;
using Accord.Statistics.Kernels;

namespace Accord.MachineLearning.VectorMachines
{
    [Serializable]
    public class SupportVectorMachine<TKernel> where TKernel : IKernel
    {
        public SupportVectorMachine(TKernel kernel, double[][] supportVectors, double[] weights, double threshold)
        {
            Kernel = kernel;
            SupportVectors = supportVectors;
            Weights = weights;
            Threshold = threshold;
        }

        public TKernel Kernel { get; set; }
        public double[][] SupportVectors { get; set; }
        public double[] Weights { get; set; }
        public double Threshold { get; set; }

        public double Score(double[] input)
        {
            double sum = Threshold;
            for (int i = 0; i < SupportVectors.Length; i++)
                sum += Weights[i] * Kernel.Function(SupportVectors[i], input);
            return sum;
        }

        /// <summary>Logistic link of the decision value.</summary>
        public double Probability(double[] input) => 1 / (1 + Math.Exp(-Score(input)));
    }
}
