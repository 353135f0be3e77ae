// Stand-in for Accord.Neuro.ActivationNetwork (Accord.NET 3.8): a network whose neurons all use one activation function.
namespace Accord.Neuro
{
    public class ActivationNetwork : Network
    {
        private readonly IActivationFunction _function;

        public ActivationNetwork(IActivationFunction function, int inputsCount, params int[] neuronsCount)
            : base(inputsCount, neuronsCount)
        {
            _function = function;
        }

        public override IActivationFunction ActivationFunction => _function;
    }
}
