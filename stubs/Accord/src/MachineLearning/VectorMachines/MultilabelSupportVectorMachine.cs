// Stand-in for Accord.MachineLearning.VectorMachines.MultilabelSupportVectorMachine<TKernel> (Accord.NET 3.8):
// one-vs-rest machines, one per class.
using System;
using Accord.Statistics.Kernels;

namespace Accord.MachineLearning.VectorMachines
{
    [Serializable]
    public class MultilabelSupportVectorMachine<TKernel> where TKernel : IKernel
    {
        public MultilabelSupportVectorMachine(SupportVectorMachine<TKernel>[] models)
        {
            Models = models;
        }

        public SupportVectorMachine<TKernel>[] Models { get; }

        public int NumberOfClasses => Models.Length;

        /// <summary>Probability that input belongs to class classIndex.</summary>
        public double Probability(double[] input, int classIndex)
        {
            if (classIndex < 0 || classIndex >= Models.Length)
                throw new ArgumentOutOfRangeException(nameof(classIndex));
            return Models[classIndex].Probability(input);
        }
    }
}
