// Stand-in for Accord.Statistics.Kernels.Gaussian (Accord.NET 3.8): k(x, y) = exp(-|x - y|^2 / (2 sigma^2)).
using System;

namespace Accord.Statistics.Kernels
{
    [Serializable]
    public struct Gaussian : IKernel
    {
        private double _sigma;

        public Gaussian(double sigma) { _sigma = sigma; }

        public double Sigma { get => _sigma == 0 ? 1 : _sigma; set => _sigma = value; }

        public double Function(double[] x, double[] y)
        {
            double norm = 0;
            for (int i = 0; i < x.Length; i++)
            {
                var d = x[i] - y[i];
                norm += d * d;
            }
            return Math.Exp(-norm / (2 * Sigma * Sigma));
        }
    }
}
