namespace netExtensionLib.Wavelet.Utils
{
    /// <summary>
    /// A continuous wavelet transform: the magnitude of the coefficients by sample (first index) and scale (second).
    /// </summary>
    public class CWTResult
    {
        public CWTResult(double[,] freqTimeMatrix)
        {
            FreqTimeMatrix = freqTimeMatrix;
        }

        public double[,] FreqTimeMatrix { get; }
    }
}
