// Stand-in for Accord.Neuro.IActivationFunction (Accord.NET 3.8): the neuron transfer function.
namespace Accord.Neuro
{
    public interface IActivationFunction
    {
        double Function(double x);

        /// <summary>Derivative expressed through the function value y = Function(x).</summary>
        double Derivative2(double y);
    }
}
