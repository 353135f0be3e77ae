/*
 * Adds two scalar features from the raw matrix, with amplitude taken as the column index j.
 * AvgToMax is the count-weighted mean of j divided by its count-weighted RMS, and Density is the
 * number of nonzero cells divided by the total count. AvgToRms is not set, so the vector gains two
 * values.
 */
using System;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Asqr;

namespace Classification
{
    class PDFeatureExtracrorSRatioExtra : PDFeatureExtracrorSRatio
    {
        protected override void AddOtherFeatures(PDFeatureExtracror.FeatureExtractorResult result, TransferMatrix prpd)
        {
            double avgamp = 0.0;
            double rms = 0.0;
            var h = prpd.Matrix.GetLength(0);
            var w = prpd.Matrix.GetLength(1);

            var count = 0.0;
            var countNzero = 0;
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (prpd.Matrix[i, j] != 0)
                    {
                        var amp = j;
                        avgamp += amp * prpd.Matrix[i, j];
                        rms += (amp * amp) * prpd.Matrix[i, j];

                        count += prpd.Matrix[i, j];
                        countNzero++;
                    }
                }
            }

            // Example: one cell at j=2 with count 4 gives mean 2, RMS 2, AvgToMax 1 and Density
            // 0.25. If every nonzero cell is in column 0, rms is 0 and AvgToMax is NaN, which
            // GetVector turns into an all-zero vector.
            if (count > 0)
            {
                rms = Math.Sqrt(rms / count);
                avgamp /= count;
                result.AvgToMax = avgamp / rms;
            }
            else result.AvgToMax = 0.0;

            if (countNzero > 0)
                result.Density = countNzero / count;
            else result.Density = 0.0;

        }
    }
}
