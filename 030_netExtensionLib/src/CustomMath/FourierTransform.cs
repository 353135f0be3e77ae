namespace netExtensionLib.CustomMath
{
    /// <summary>
    /// In-place radix-2 FFT; hands on to the FFT library (029): the forward transform is scaled by
    /// 1/n, the length must be a power of two.
    /// </summary>
    public static class FourierTransform
    {
        public enum Direction
        {
            Forward = 1,
            Backward = -1
        }

        public static void FFT(Complex[] data, Direction direction)
        {
            var work = new global::FFT.Complex[data.Length];
            for (int i = 0; i < data.Length; i++)
                work[i] = new global::FFT.Complex(data[i].Re, data[i].Im);
            global::FFT.FourierTransform.FFT(work, (global::FFT.FourierTransform.Direction)direction);
            for (int i = 0; i < data.Length; i++)
                data[i] = new Complex(work[i].Re, work[i].Im);
        }
    }
}
