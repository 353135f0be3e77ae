namespace JalvaRel.Data
{
    public static class VirtualUpSample
    {
        /// <summary>
        /// Twice the points at half the step: each sample is followed by the mean of it and the
        /// next one (the last by itself).
        /// </summary>
        public static float[] DoubleSample(float[] source)
        {
            if (source == null) return null;
            var result = new float[source.Length * 2];
            for (int i = 0; i < source.Length; i++)
            {
                result[2 * i] = source[i];
                result[2 * i + 1] = i + 1 < source.Length ? (source[i] + source[i + 1]) / 2f : source[i];
            }
            return result;
        }
    }
}
