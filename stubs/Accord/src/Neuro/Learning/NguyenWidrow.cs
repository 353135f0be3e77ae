// Stand-in for Accord.Neuro.NguyenWidrow (Accord.NET 3.8; the callers import Accord.Neuro.Learning as well):
// Nguyen-Widrow initialisation of the weights of an activation network.
using System;

namespace Accord.Neuro
{
    public class NguyenWidrow
    {
        private readonly ActivationNetwork _network;
        private readonly Random _random;

        /// <summary>
        /// Seed 0 repeats the same weights on every run; Accord draws from its shared generator.
        /// </summary>
        public NguyenWidrow(ActivationNetwork network) : this(network, 0) { }

        internal NguyenWidrow(ActivationNetwork network, int seed)
        {
            _network = network;
            _random = new Random(seed);
        }

        public void Randomize()
        {
            int inputs = _network.InputsCount;
            for (int l = 0; l < _network.Weights.Length; l++)
            {
                int hidden = _network.Weights[l].Length;
                double beta = 0.7 * Math.Pow(hidden, 1.0 / Math.Max(1, inputs));
                for (int n = 0; n < hidden; n++)
                {
                    var w = _network.Weights[l][n];
                    double norm = 0;
                    for (int i = 0; i < w.Length; i++)
                    {
                        w[i] = _random.NextDouble() - 0.5;
                        norm += w[i] * w[i];
                    }
                    norm = Math.Sqrt(norm);
                    for (int i = 0; i < w.Length; i++)
                        w[i] = norm > 0 ? beta * w[i] / norm : 0;
                    _network.Thresholds[l][n] = (_random.NextDouble() * 2 - 1) * beta;
                }
                inputs = hidden;
            }
        }
    }
}
