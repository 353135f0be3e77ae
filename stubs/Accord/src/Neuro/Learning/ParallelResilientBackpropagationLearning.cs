// Stand-in for Accord.Neuro.Learning.ParallelResilientBackpropagationLearning (Accord.NET 3.8):
// batch resilient backpropagation (iRprop-) over all samples; samples are processed in parallel.
using System;
using System.Threading.Tasks;

namespace Accord.Neuro.Learning
{
    public class ParallelResilientBackpropagationLearning
    {
        /// <summary>
        /// These are fixed here; Accord exposes the factors and step bounds as settable properties.
        /// </summary>
        private const double EtaPlus = 1.2, EtaMinus = 0.5, DeltaMax = 50, DeltaMin = 1e-6, InitialStep = 0.0125;

        private readonly ActivationNetwork _network;
        private readonly double[][][] _weightSteps, _weightPrevGrad;
        private readonly double[][] _thresholdSteps, _thresholdPrevGrad;

        public ParallelResilientBackpropagationLearning(ActivationNetwork network)
        {
            _network = network;
            _weightSteps = Shape(network, InitialStep);
            _weightPrevGrad = Shape(network, 0);
            _thresholdSteps = ShapeThresholds(network, InitialStep);
            _thresholdPrevGrad = ShapeThresholds(network, 0);
        }

        /// <summary>Runs one epoch over all samples and returns the summed squared error (halved) before the update.</summary>
        public double RunEpoch(double[][] input, double[][] output)
        {
            var wGrad = Shape(_network, 0);
            var tGrad = ShapeThresholds(_network, 0);
            var sync = new object();
            double error = 0;

            Parallel.For(0, input.Length,
                () => Tuple.Create(Shape(_network, 0), ShapeThresholds(_network, 0), new double[1]),
                (s, state, local) =>
                {
                    local.Item3[0] += Backward(input[s], output[s], local.Item1, local.Item2);
                    return local;
                },
                local =>
                {
                    lock (sync)
                    {
                        Add(wGrad, tGrad, local.Item1, local.Item2);
                        error += local.Item3[0];
                    }
                });

            Update(wGrad, tGrad);
            return error;
        }

        private double Backward(double[] input, double[] desired, double[][][] wGrad, double[][] tGrad)
        {
            var f = _network.ActivationFunction;
            var outputs = _network.ComputeLayers(input);
            int last = outputs.Length - 1;
            var delta = new double[outputs[last].Length];
            double error = 0;
            for (int n = 0; n < delta.Length; n++)
            {
                var e = desired[n] - outputs[last][n];
                error += e * e;
                delta[n] = e * f.Derivative2(outputs[last][n]);
            }

            for (int l = last; l >= 0; l--)
            {
                var layerInput = l == 0 ? input : outputs[l - 1];
                double[] prevDelta = l > 0 ? new double[layerInput.Length] : null;
                for (int n = 0; n < delta.Length; n++)
                {
                    var w = _network.Weights[l][n];
                    for (int i = 0; i < w.Length; i++)
                    {
                        // Gradient of the error (descent direction is +delta*input here).
                        wGrad[l][n][i] -= delta[n] * layerInput[i];
                        if (prevDelta != null) prevDelta[i] += delta[n] * w[i];
                    }
                    tGrad[l][n] -= delta[n];
                }
                if (prevDelta != null)
                {
                    for (int i = 0; i < prevDelta.Length; i++)
                        prevDelta[i] *= f.Derivative2(layerInput[i]);
                    delta = prevDelta;
                }
            }
            return error / 2;
        }

        private void Update(double[][][] wGrad, double[][] tGrad)
        {
            for (int l = 0; l < wGrad.Length; l++)
                for (int n = 0; n < wGrad[l].Length; n++)
                {
                    var w = _network.Weights[l][n];
                    for (int i = 0; i < w.Length; i++)
                        w[i] += Step(ref _weightSteps[l][n][i], ref _weightPrevGrad[l][n][i], wGrad[l][n][i]);
                    _network.Thresholds[l][n] += Step(ref _thresholdSteps[l][n], ref _thresholdPrevGrad[l][n], tGrad[l][n]);
                }
        }

        private static double Step(ref double step, ref double previous, double gradient)
        {
            var sign = previous * gradient;
            if (sign > 0)
                step = Math.Min(step * EtaPlus, DeltaMax);
            else if (sign < 0)
            {
                step = Math.Max(step * EtaMinus, DeltaMin);
                gradient = 0;
            }
            previous = gradient;
            return -Math.Sign(gradient) * step;
        }

        private static void Add(double[][][] w, double[][] t, double[][][] wl, double[][] tl)
        {
            for (int l = 0; l < w.Length; l++)
                for (int n = 0; n < w[l].Length; n++)
                {
                    for (int i = 0; i < w[l][n].Length; i++) w[l][n][i] += wl[l][n][i];
                    t[l][n] += tl[l][n];
                }
        }

        private static double[][][] Shape(Network network, double value)
        {
            var r = new double[network.Weights.Length][][];
            for (int l = 0; l < r.Length; l++)
            {
                r[l] = new double[network.Weights[l].Length][];
                for (int n = 0; n < r[l].Length; n++)
                {
                    r[l][n] = new double[network.Weights[l][n].Length];
                    if (value != 0) for (int i = 0; i < r[l][n].Length; i++) r[l][n][i] = value;
                }
            }
            return r;
        }

        private static double[][] ShapeThresholds(Network network, double value)
        {
            var r = new double[network.Thresholds.Length][];
            for (int l = 0; l < r.Length; l++)
            {
                r[l] = new double[network.Thresholds[l].Length];
                if (value != 0) for (int n = 0; n < r[l].Length; n++) r[l][n] = value;
            }
            return r;
        }
    }
}
