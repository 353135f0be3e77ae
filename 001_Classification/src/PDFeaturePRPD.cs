/*
 * Turns a matrix of pulse counts, with phase on the first dimension and amplitude on the second,
 * into one feature vector for classification. GetFeatures makes a unipolar copy, takes its
 * spectrum through PDProcessor50100, and builds a 32-bin phase-power profile whose fourth moment
 * becomes M4. It then copies the spectrum magnitudes into a vector rescaled to 0..1 and shrinks
 * the original matrix to a 20 by 10 grid. FeatureExtractorResult holds these parts. GetVector
 * joins them, so GetSpectrumVector and SetPrpd must run before it.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib;
using System;
using System.Collections.Generic;

namespace Classification
{
    internal class PDFeaturePRPD : IFeatureExtracror
    {
        public IFeatureExtracrorResult GetFeatures(TransferMatrix prpd)
        {
            var result = new FeatureExtractorResult();
            // The spectrum and the phase-power profile use this unipolar copy, while SetPrpd below
            // is given the original prpd.
            var unipolar = TransferMatrix.ToUnipolar(prpd);
            result.Spectrum = JalvaRel.Data.PDProcessor50100.ProcessMatrix(unipolar.Matrix, 50, 0.3);
            var phasePowerGraph = GetPhasePowerGraph(unipolar, 32);
            result.M4 = MomentCalculator.Moment(phasePowerGraph, 4);
            // This must come before Normalize, because it creates the array that Normalize then
            // rescales in place.
            result.GetSpectrumVector();
            Normalize(result.SpectrumVector);
            result.SetPrpd(prpd);
            return result;
        }

        /// <summary>
        /// Each non-zero cell gets its amplitude by scaling the column index onto Min..Max, and its
        /// phase by scaling the row index onto 0..360. The phase is then rounded to a bin. If Scale
        /// maps linearly, with 128 rows and length 32, row 64 gives 181.4 degrees, then 15.6, then
        /// bin 16. The first and last rows land in bins 0 and length-1.
        /// </summary>
        public static double[] GetPhasePowerGraph(TransferMatrix source, int length = 32)
        {
            var result = new double[length];
            var my = source.Matrix.GetLength(0);
            var mx = source.Matrix.GetLength(1);

            for (int y = 0; y < my; y++)
            {
                for (int x = 0; x < mx; x++)
                {
                    if (source.Matrix[y, x] == 0) { continue; }
                    var val = PDMatrix.Scale(x, 0, mx - 1, source.Min, source.Max);
                    var ph = PDMatrix.Scale(y, 0, my - 1, 0, 360);
                    var index = (int)Math.Round(PDMatrix.Scale(ph, 0, 360, 0, length - 1));
                    // The cell's count weights the power, so a cell holding 5 pulses adds five
                    // times the power of a single pulse.
                    result[index] += CalculatePower(val, source.IsHf, source.Matrix[y, x]);
                }
            }

            return result;
        }


        /// <summary>
        /// Min-max rescaling done in place: the smallest entry becomes 0 and the largest becomes 1.
        /// </summary>
        private static void Normalize(double[] data)
        {
            var min = double.MaxValue;
            var max = double.MinValue;
            for (int i = 0; i < data.Length; i++)
            {
                min = Math.Min(min, data[i]);
                max = Math.Max(max, data[i]);
            }
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = PDMatrix.Scale(data[i], min, max, 0, 1);
            }
        }

        /// <summary>
        /// HF amplitudes are used as they are. Any other amplitude first goes through
        /// FromDbmsVolts, and then it is multiplied by the count.
        /// </summary>
        internal static double CalculatePower(double amp, bool isHf, double count)
        {
            if (isHf) { return amp * count; }
            else { return amp.FromDbmsVolts() * count; }
        }

        public class FeatureExtractorResult : IFeatureExtracrorResult
        {
            public double M4 { get; set; }

            public PDProcessor50100.Result Spectrum { get; set; }

            public double[] SpectrumVector { get; set; }

            /// <summary>
            /// Requires Spectrum to be set. It copies each component's Magnitude, keeping the
            /// components' order.
            /// </summary>
            public void GetSpectrumVector()
            {
                var res = new double[Spectrum.Components.Length];

                for (int i = 0; i < res.Length; i++)
                {
                    res[i] = Spectrum.Components[i].Magnitude;
                }

                SpectrumVector = res;
            }

            /// <summary>
            /// The 20 by 10 grid is flattened with the second index outermost, so the 20 entries
            /// for l=0 come first. This gives 200 values.
            /// </summary>
            public void SetPrpd(JalvaRel.PdExpert.TransferMatrix tm)
            {
                var matrix = ConvertTransferMatrix(tm, out int mx, out int my);

                List<double> l = new List<double>();

                for (int i = 0; i < my; i++)
                {
                    for (int j = 0; j < mx; j++)
                    {
                        l.Add(matrix[j, i]);
                    }
                }
                PRPD = l.ToArray();
            }

            /// <summary>
            /// Each non-zero source cell is added into the grid cell found by rounding its scaled
            /// indices. The first dimension maps onto 20 bins and the second onto 10. For example,
            /// with 128 rows, row 127 goes to k=19 and row 0 to k=0.
            /// </summary>
            public static double[,] ConvertTransferMatrix(JalvaRel.PdExpert.TransferMatrix tm, out int nmx, out int nmy)
            {
                var mx = tm.Matrix.GetLength(0);
                var my = tm.Matrix.GetLength(1);

                nmx = 20;
                nmy = 10;

                int k;
                int l;

                double[,] nm = new double[nmx, nmy];

                double max = 0;

                for (int i = 0; i < mx; i++)
                    for (int j = 0; j < my; j++)
                    {
                        if (tm.Matrix[i, j] == 0)
                        {
                            continue;
                        }

                        k = (int)Math.Round(PDMatrix.Scale(i, 0, mx - 1, 0, nmx - 1));
                        l = (int)Math.Round(PDMatrix.Scale(j, 0, my - 1, 0, nmy - 1));

                        nm[k, l] += tm.Matrix[i, j];
                        max = Math.Max(nm[k, l], max);
                    }

                return nm;
            }

            private double[] PRPD { get; set; }

            /// <summary>
            /// The layout is M4, then the spectrum magnitudes, then the 200 grid values, so the
            /// length is 1 + number of components + 200.
            /// </summary>
            public double[] GetVector(IFeatureExtracror extractor)
            {
                List<double> l = new List<double>();
                l.Add(M4);
                l.AddRange(SpectrumVector);
                l.AddRange(PRPD);

                return l.ToArray();
            }
        }
    }
}
