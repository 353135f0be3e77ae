/*
 * Long-spectrum extractor that keeps three phase histograms and no amplitude histogram.
 * GetFeatures does no gap filling, scaling or sorting; instead PostProcesResult aligns each
 * histogram in phase and reduces it to 16 scaled bins. Curve is forced on, so GetVector still
 * resamples those bins to CurveCount values.
 */
using JalvaRel.PdExpert;
using System;

namespace Classification
{
    class PDFeatureExtracrorUnsortedLong : PDFeatureExtracrorLongSpectrum
    {
        protected override bool Sort => false;
        protected override bool NormalizeDistribution => false;

        /// <summary>
        /// Empty on purpose of flow: NaN bins stay NaN until Collapse, which skips them, so they
        /// count as zero.
        /// </summary>
        protected override void FixDistribution(double[] source)
        {
        }

        /// <summary>
        /// No AmpCount entry, so the vector holds three histogram blocks, in this order.
        /// </summary>
        internal override PDFeatureExtracror.DistributionParameters[] GetDistributions()
        {
            return new[]
            {
                new PDFeatureExtracror.DistributionParameters()
                {
                    Type = PDFeatureExtracror.DistributionType.PhaseCount,
                    Selector = PDFeatureExtracror.GetPhaseCountGraph
                },

                new PDFeatureExtracror.DistributionParameters()
                {
                    Type = PDFeatureExtracror.DistributionType.PhaseEnergy,
                    Selector = PDFeatureExtracror.GetPhasePowerGraph
                },

                new PDFeatureExtracror.DistributionParameters()
                {
                    Type = PDFeatureExtracror.DistributionType.PhaseAmp,
                    Selector = PDFeatureExtracror.GetPhaseAmpGraph
                }
            };
        }

        protected override void PostProcesResult(PDFeatureExtracror.FeatureExtractorResult result)
        {
            // Forced true so GetVector resamples the 16 bins through Curve.
            result.Curve = true;
            for (int d = 0; d < result.Distributions.Length; d++)
            {
                var distributionParameters = result.Distributions[d];

                // Each distribution is rotated so the window with the most activity sits in the
                // middle, then its squared-weight centroid is moved to the middle bin, and finally
                // it is reduced to 16 bins.
                var collapsed = Collapse(distributionParameters.Distrubution, 64);
                // Collapse needs a histogram of at least 64 bins, since a shorter one makes the
                // step 0 and the division throws; for 100 bins the step is 1 and bins 64 to 99 are
                // dropped.
                var shift = GetFirstShift(collapsed);
                var shifted1 = Shift(collapsed, shift);
                var center = FindCenter(shifted1);
                // Rotating by center minus 32 moves the centroid bin to index 32, the middle of
                // 64.
                var shifted2 = Shift(shifted1, center - shifted1.Length / 2);

                // Each of the 16 output bins sums 4 neighbouring bins of the 64.
                var twiced = Collapse(shifted2, 16);


                // Scaling happens here because NormalizeDistribution is false for this class.
                Normalize(twiced);
                distributionParameters.Distrubution = twiced;
            }
        }

        /// <summary>
        /// Tries every rotation; the strict comparison keeps the first one on ties, so an all-zero
        /// array gives 0.
        /// </summary>
        private int GetFirstShift(double[] values)
        {

            double d;
            double m = Double.MinValue;
            int index = 0;
            for (int i = 0; i < values.Length; i++)
            {
                d = SumInRange(values, i);
                if (d > m)
                {
                    m = d;
                    index = i;
                }
            }

            return index;
        }


        private double SumInRange(double[] values, int shift)
        {
            // For 64 bins this sums positions 8 to 55, offset by shift and wrapped, which is the
            // middle three quarters.
            int i0 = values.Length / 8;
            int i1 = values.Length - i0;

            var result = 0.0;
            for (int i = i0; i < i1; i++)
            {
                result += values[(i + shift) % values.Length];
            }

            return result;
        }

        private double[] Wrap(double[] data)
        {
            var result = new double[data.Length / 2];
            var j = 0;
            for (int i = 0; i < data.Length; i++)
            {
                j = i % result.Length;
                result[j] = data[i];
            }

            return result;
        }
        /// <summary>
        /// Circular rotation where result[k] equals data[(k + shift) mod n].
        /// </summary>
        private double[] Shift(double[] data, int shift)
        {
            var result = new double[data.Length];
            int j = 0;
            for (int i = 0; i < data.Length; i++)
            {
                j = (i - shift) % data.Length;
                // The C# remainder keeps the sign of the dividend, so negative indices are
                // wrapped: for n=64, shift=5 and i=0, j is -5 and becomes 59.
                if (j < 0) j += data.Length;
                result[j] = data[i];
            }
            return result;
        }
        private int FindMin(double[] data)
        {
            var min = double.MaxValue;
            var result = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] < min)
                {
                    min = data[i];
                    result = i;
                }
            }

            return result;
        }
        private int FindMax(double[] data)
        {
            var max = double.MinValue;
            var result = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > max)
                {
                    max = data[i];
                    result = i;
                }
            }

            return result;
        }
        /// <summary>
        /// Centroid with squared weights, so peaks dominate: values 0, 1, 0, 3 give weights 0, 1,
        /// 0, 9, and 28 divided by 10 rounds to 3.
        /// </summary>
        private int FindCenter(double[] data)
        {
            var weight = 0.0;
            var result = 0.0;
            for (int i = 0; i < data.Length; i++)
            {
                result += i * (data[i] * data[i]);
                weight += data[i] * data[i];
            }
            // All-zero input gives centre 0; rotating it changes nothing.
            if (weight == 0) return 0;
            return (int)Math.Round(result / weight);
        }
        /// <summary>
        /// Sums consecutive runs of data.Length / to bins into each output bin, skipping NaN; input
        /// bins past to times step are dropped.
        /// </summary>
        private double[] Collapse(double[] data, int to)
        {
            var step = data.Length / to;
            var result = new double[to];
            var j = 0;
            for (int i = 0; i < data.Length; i++)
            {
                j = i / step;
                if (j < result.Length && !double.IsNaN(data[i]))
                {
                    result[j] += data[i];
                }
            }

            return result;
        }
    }
}
