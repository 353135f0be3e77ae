// Stand-in for Accord.Statistics.Kernels.IKernel (Accord.NET 3.8): a kernel function of two vectors.
namespace Accord.Statistics.Kernels
{
    public interface IKernel
    {
        double Function(double[] x, double[] y);
    }
}
