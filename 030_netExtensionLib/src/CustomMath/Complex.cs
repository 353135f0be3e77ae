using System;

namespace netExtensionLib.CustomMath
{
    /// <summary>
    /// A complex number: the sample type of <see cref="FourierTransform"/>.
    /// </summary>
    public struct Complex
    {
        public double Re;
        public double Im;

        public Complex(double re, double im)
        {
            Re = re;
            Im = im;
        }

        public double Magnitude => Math.Sqrt(Re * Re + Im * Im);
    }
}
