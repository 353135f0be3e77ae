// Stand-in for Accord.Neuro.Network (Accord.NET 3.8): a layered feed-forward network that computes,
// and saves/loads itself to a stream (own binary format, not Accord's).
using System;
using System.IO;

namespace Accord.Neuro
{
    public abstract class Network
    {
        private const int Magic = 0x4E4E4331; // "NNC1"

        protected Network(int inputsCount, int[] neuronsCount)
        {
            InputsCount = inputsCount;
            LayerSizes = neuronsCount;
            Weights = new double[neuronsCount.Length][][];
            Thresholds = new double[neuronsCount.Length][];
            int inputs = inputsCount;
            for (int l = 0; l < neuronsCount.Length; l++)
            {
                Weights[l] = new double[neuronsCount[l]][];
                Thresholds[l] = new double[neuronsCount[l]];
                for (int n = 0; n < neuronsCount[l]; n++)
                    Weights[l][n] = new double[inputs];
                inputs = neuronsCount[l];
            }
        }

        public int InputsCount { get; }
        public int[] LayerSizes { get; }

        /// <summary>[layer][neuron][input]</summary>
        public double[][][] Weights { get; }
        /// <summary>[layer][neuron]</summary>
        public double[][] Thresholds { get; }

        public double[] Output { get; private set; }

        public abstract IActivationFunction ActivationFunction { get; }

        /// <summary>Outputs of every layer for one input (index 0 is the first hidden layer).</summary>
        internal double[][] ComputeLayers(double[] input)
        {
            if (input.Length != InputsCount)
                throw new ArgumentException($"Input length {input.Length} does not match the network's {InputsCount} inputs.");
            var outputs = new double[Weights.Length][];
            var current = input;
            for (int l = 0; l < Weights.Length; l++)
            {
                var res = new double[Weights[l].Length];
                for (int n = 0; n < res.Length; n++)
                {
                    double sum = Thresholds[l][n];
                    var w = Weights[l][n];
                    for (int i = 0; i < w.Length; i++)
                        sum += w[i] * current[i];
                    res[n] = ActivationFunction.Function(sum);
                }
                outputs[l] = res;
                current = res;
            }
            return outputs;
        }

        public virtual double[] Compute(double[] input)
        {
            var layers = ComputeLayers(input);
            Output = layers[layers.Length - 1];
            return Output;
        }

        public void Save(Stream stream)
        {
            var w = new BinaryWriter(stream);
            w.Write(Magic);
            w.Write(ActivationFunction.GetType().AssemblyQualifiedName);
            w.Write(ActivationFunction is SigmoidFunction s ? s.Alpha : ActivationFunction is BipolarSigmoidFunction b ? b.Alpha : 2.0);
            w.Write(InputsCount);
            w.Write(LayerSizes.Length);
            foreach (var n in LayerSizes) w.Write(n);
            for (int l = 0; l < Weights.Length; l++)
                for (int n = 0; n < Weights[l].Length; n++)
                {
                    w.Write(Thresholds[l][n]);
                    foreach (var v in Weights[l][n]) w.Write(v);
                }
            w.Flush();
        }

        /// <summary>
        /// Unlike Accord, whose Load returns whatever network and activation function were
        /// serialised, with all their state, this stub always rebuilds an ActivationNetwork. It
        /// recreates the activation function through a constructor taking one double, fed the Alpha
        /// written by Save, which is 2.0 for any function other than the two sigmoids.
        /// </summary>
        public static Network Load(Stream stream)
        {
            var r = new BinaryReader(stream);
            if (r.ReadInt32() != Magic)
                throw new InvalidDataException("Not a saved network.");
            var functionType = Type.GetType(r.ReadString(), true);
            var alpha = r.ReadDouble();
            var function = (IActivationFunction)Activator.CreateInstance(functionType, alpha);
            int inputs = r.ReadInt32();
            var sizes = new int[r.ReadInt32()];
            for (int i = 0; i < sizes.Length; i++) sizes[i] = r.ReadInt32();
            var network = new ActivationNetwork(function, inputs, sizes);
            for (int l = 0; l < network.Weights.Length; l++)
                for (int n = 0; n < network.Weights[l].Length; n++)
                {
                    network.Thresholds[l][n] = r.ReadDouble();
                    var wn = network.Weights[l][n];
                    for (int i = 0; i < wn.Length; i++) wn[i] = r.ReadDouble();
                }
            return network;
        }
    }
}
