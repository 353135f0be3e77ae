using System;

namespace FFT
{
    /// <summary>
    /// In-place radix-2 fast Fourier transform. The forward transform is scaled by 1/n, so a sine
    /// of amplitude A shows as A/2 in its positive and negative frequency bins.
    /// </summary>
    public static class FourierTransform
    {
        public enum Direction
        {
            Forward = 1,
            Backward = -1
        }

        /// <summary>
        /// Transforms <paramref name="data"/> in place; its length must be a power of two.
        /// </summary>
        public static void FFT(Complex[] data, Direction direction)
        {
            int n = data.Length;
            if (n == 0 || (n & (n - 1)) != 0)
                throw new ArgumentException("The length of the data must be a power of two.");

            // Bit-reversal permutation.
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    var t = data[i];
                    data[i] = data[j];
                    data[j] = t;
                }
            }

            double sign = direction == Direction.Forward ? -1 : 1;
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = sign * 2 * Math.PI / len;
                double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
                for (int start = 0; start < n; start += len)
                {
                    double uRe = 1, uIm = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        var a = data[start + k];
                        var b = data[start + k + len / 2];
                        double tRe = b.Re * uRe - b.Im * uIm;
                        double tIm = b.Re * uIm + b.Im * uRe;
                        data[start + k] = new Complex(a.Re + tRe, a.Im + tIm);
                        data[start + k + len / 2] = new Complex(a.Re - tRe, a.Im - tIm);
                        double nRe = uRe * wRe - uIm * wIm;
                        uIm = uRe * wIm + uIm * wRe;
                        uRe = nRe;
                    }
                }
            }

            if (direction == Direction.Forward)
            {
                for (int i = 0; i < n; i++)
                    data[i] = new Complex(data[i].Re / n, data[i].Im / n);
            }
        }
    }
}
