/*
 * Turns a PRPD transfer matrix, with phase along the rows and amplitude along the columns, into
 * one numeric feature vector for the classifiers. GetFeatures runs a fixed pipeline: scalar
 * features from the raw matrix, a spectrum from PDProcessor50100.ProcessMatrix on the unipolar
 * matrix, then per histogram selection, NaN gap filling, min-max scaling and sorting, and finally
 * PostProcesResult. Subclasses change behaviour only by overriding these virtual steps.
 * FeatureExtractorResult holds the pieces, and GetVector joins them in a fixed order, replacing
 * the whole vector with zeros if any NaN remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Asqr;

namespace Classification
{
    class PDFeatureExtracror : IFeatureExtracror
    {
        internal enum DistributionType
        {
            AmpCount,
            PhaseCount,
            PhaseEnergy,
            PhaseAmp,
        }
        /// <summary>
        /// Pairs a histogram selector with the histogram it produced; Select must run before Curve
        /// or GetVector read Distrubution, and a null Selector leaves Distrubution null.
        /// </summary>
        internal class DistributionParameters
        {
            public DistributionType Type { get; set; } = DistributionType.AmpCount;
            public double[] Distrubution { get; set; }
            public Func<TransferMatrix, int, double[]> Selector { get; set; }

            public void Select(TransferMatrix data, int samples)
            {
                Distrubution = Selector?.Invoke(data, samples);
            }

            /// <summary>
            /// Fits an ASqr approximation to the points (bin index, bin value) and samples it at
            /// count positions spread by PDMatrix.Scale over the bin range, so a histogram of any
            /// length yields exactly count values.
            /// </summary>
            internal double[] Curve(int count)
            {

                var n = Distrubution.Length;
                var nn = new double[2, n];

                for (var i = 0; i < n; i++)
                {
                    nn[0, i] = i;
                    nn[1, i] = Distrubution[i];
                }

                var asqr = new ASqr(nn, n, 1.0, 1.0, 1.0, 7);

                var result = new double[count];

                for (int i = 0; i < result.Length; i++)
                {
                    var j = PDMatrix.Scale(i, 0, result.Length - 1, 0, Distrubution.Length - 1);

                    result[i] = asqr.Fi(j);
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the matrix unchanged; GetFeatures routes the unipolar matrix through it before
        /// the spectrum and histograms are built.
        /// </summary>
        protected TransferMatrix ToLinear(TransferMatrix prpd)
        {
            return prpd;
        }

        public IFeatureExtracrorResult GetFeatures(TransferMatrix prpd)
        {
            var result = new FeatureExtractorResult()
            {
                Distributions = GetDistributions()
            };

            // Runs on the original prpd before the unipolar conversion, so scalar features see the
            // raw matrix.
            AddOtherFeatures(result, prpd);

            var unipolar = ToLinear(TransferMatrix.ToUnipolar(prpd));

            GetSpectrum(result, unipolar);

            for (int i = 0; i < result.Distributions.Length; i++)
            {
                // The histogram length is the row count of the original matrix, so each histogram
                // gets one bin per phase row.
                result.Distributions[i].Select(unipolar, prpd.Matrix.GetLength(0));

                // Gaps must be filled before normalizing, because a single NaN makes Normalize
                // produce NaN everywhere.
                FixDistribution(result.Distributions[i].Distrubution);
            }

            // Normalization and sorting run after every histogram is filled; sorting drops phase
            // position and keeps only the value profile.
            for (int i = 0; i < result.Distributions.Length; i++)
            {
                if (NormalizeDistribution) Normalize(result.Distributions[i].Distrubution);
                if (Sort) Array.Sort(result.Distributions[i].Distrubution);
            }

            // Runs last, so overrides see the histograms already normalized and sorted.
            PostProcesResult(result);

            return result;
        }

        protected virtual bool NormalizeDistribution => true;

        protected virtual void PostProcesResult(FeatureExtractorResult result)
        {
        }

        /// <summary>
        /// Straight-line interpolation through (x1, y1) and (x2, y2), evaluated at x.
        /// </summary>
        private static double GetY(double x, double x1, double y1, double x2, double y2)
        {
            return (x - x1) / (x2 - x1) * (y2 - y1) + y1;
        }

        private struct DPt
        {
            public double X;
            public double Y;
            public DPt(double x, double y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Walks left and right from index to the nearest non-NaN value on each side. If more than
        /// maxSteps NaN cells are passed, that side is pinned at the cell reached with value 0; if
        /// the array end comes first, that point keeps its default (0, 0).
        /// </summary>
        private static void GetSurround(double[] source, int index, int maxSteps, out DPt p1, out DPt p2)
        {
            p1 = new DPt();
            p2 = new DPt();

            var steps = 0;
            for (int i = index; i >= 0; i--)
            {
                if (!double.IsNaN(source[i]))
                {
                    p1 = new DPt(i, source[i]);
                    break;
                }

                steps++;
                if (steps > maxSteps)
                {
                    p1 = new DPt(i, 0);
                    break;
                }
            }

            steps = 0;
            for (int i = index; i < source.Length; i++)
            {
                if (!double.IsNaN(source[i]))
                {
                    p2 = new DPt(i, source[i]);
                    break;
                }

                steps++;
                if (steps > maxSteps)
                {
                    p2 = new DPt(i, 0);
                    break;
                }
            }
        }

        protected virtual void FixDistribution(double[] source)
        {
            // With 128 bins maxSteps is 2, so after three NaN cells in a row on one side that side
            // is treated as 0.
            var maxSteps = source.Length / 64;
            for (int i = 0; i < source.Length; i++)
            {
                if (double.IsNaN(source[i]))
                {
                    DPt p1, p2;
                    GetSurround(source, i, maxSteps, out p1, out p2);

                    source[i] = GetY(i, p1.X, p1.Y, p2.X, p2.Y);
                }
            }
        }

        /// <summary>
        /// Hook for scalar features; the base adds none, so AvgToMax, AvgToRms and Density stay
        /// null and GetVector leaves them out.
        /// </summary>
        protected virtual void AddOtherFeatures(FeatureExtractorResult result, TransferMatrix prpd)
        {
        }

        /// <summary>
        /// Base spectrum features are the magnitudes of all spectrum components, scaled in place to
        /// the range 0 to 1.
        /// </summary>
        protected virtual void GetSpectrum(FeatureExtractorResult result, TransferMatrix unipolar)
        {

            result.Spectrum = PDProcessor50100.ProcessMatrix(unipolar.Matrix, 50, 0.3);
            result.GetSpectrumVector(false);
            Normalize(result.SpectrumVector);
        }

        /// <summary>
        /// Number of samples each histogram contributes when GetVector resamples it as a curve.
        /// </summary>
        protected virtual int CurveCount { get; set; } = 10;

        protected virtual bool Sort { get; } = true;

        /// <summary>
        /// Builds a new array on every call, so each result owns its parameters; this order fixes
        /// the order of histogram blocks in the vector.
        /// </summary>
        internal virtual DistributionParameters[] GetDistributions()
        {
            return new[]
            {
                new DistributionParameters()
                {
                    Type = DistributionType.PhaseCount,
                    Selector = GetPhaseCountGraph
                },

                new DistributionParameters()
                {
                    Type = DistributionType.PhaseEnergy,
                    Selector = GetPhasePowerGraph
                },

                new DistributionParameters()
                {
                    Type = DistributionType.PhaseAmp,
                    Selector = GetPhaseAmpGraph
                },

                new DistributionParameters()
                {
                    Type = DistributionType.AmpCount,
                    Selector = GetAmpCountGraph
                }
            };
        }

        /// <summary>
        /// Bins start as NaN so that a bin no nonzero cell reached can be told apart from one that
        /// summed to zero.
        /// </summary>
        private static double[] GetNaNArray(int length)
        {
            var result = new double[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = double.NaN;
            }

            return result;
        }

        /// <summary>
        /// Sums cell counts per amplitude column, mapping column j onto a bin by scaling and
        /// rounding; GetFeatures overrides the default length.
        /// </summary>
        internal static double[] GetAmpCountGraph(TransferMatrix source, int length = 32)
        {
            var h = source.Matrix.GetLength(0);
            var w = source.Matrix.GetLength(1);
            var hist = GetNaNArray(length);
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (source.Matrix[i, j] != 0)
                    {
                        // Only nonzero cells reach this point, so an empty column leaves its bin
                        // NaN.
                        var x = (int)Math.Round(PDMatrix.Scale(j, 0, w - 1, 0, hist.Length - 1));
                        if (double.IsNaN(hist[x])) hist[x] = 0;
                        hist[x] += source.Matrix[i, j];
                    }
                }
            }

            return hist;
        }

        /// <summary>
        /// Sums cell counts per phase: row i is scaled to 0..360 degrees, then to a rounded bin
        /// index.
        /// </summary>
        internal static double[] GetPhaseCountGraph(TransferMatrix source, int length = 32)
        {
            var h = source.Matrix.GetLength(0);
            var w = source.Matrix.GetLength(1);
            var hist = GetNaNArray(length);
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (source.Matrix[i, j] != 0)
                    {
                        var amp = PDMatrix.Scale(j, 0, w - 1, source.Min, source.Max);

                        var phase = PDMatrix.Scale(i, 0, h - 1, 0, 360);
                        var x = (int)Math.Round(PDMatrix.Scale(phase, 0, 360, 0, hist.Length - 1));
                        if (double.IsNaN(hist[x])) hist[x] = 0;
                        hist[x] += source.Matrix[i, j];
                    }
                }
            }

            return hist;
        }

        /// <summary>
        /// Same binning as the phase count, but each cell adds its Energy, so cells at higher
        /// amplitude weigh more.
        /// </summary>
        internal static double[] GetPhasePowerGraph(TransferMatrix source, int length = 32)
        {
            var h = source.Matrix.GetLength(0);
            var w = source.Matrix.GetLength(1);
            var hist = GetNaNArray(length);
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (source.Matrix[i, j] != 0)
                    {
                        var amp = PDMatrix.Scale(j, 0, w - 1, source.Min, source.Max);

                        var phase = PDMatrix.Scale(i, 0, h - 1, 0, 360);
                        var x = (int)Math.Round(PDMatrix.Scale(phase, 0, 360, 0, hist.Length - 1));
                        if (double.IsNaN(hist[x])) hist[x] = 0;
                        hist[x] += Energy(amp, source.IsHf, source.Matrix[i, j]);
                    }
                }
            }

            return hist;
        }

        /// <summary>
        /// Keeps, per phase bin, the largest column index j that holds a nonzero cell; the value is
        /// a column index, not an amplitude in Min..Max units.
        /// </summary>
        internal static double[] GetPhaseAmpGraph(TransferMatrix source, int length = 32)
        {
            var h = source.Matrix.GetLength(0);
            var w = source.Matrix.GetLength(1);
            var hist = GetNaNArray(length);
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (source.Matrix[i, j] != 0)
                    {
                        var amp = PDMatrix.Scale(j, 0, w - 1, source.Min, source.Max);

                        var phase = PDMatrix.Scale(i, 0, h - 1, 0, 360);
                        var x = (int)Math.Round(PDMatrix.Scale(phase, 0, 360, 0, hist.Length - 1));
                        if (double.IsNaN(hist[x])) hist[x] = 0;
                        if (j > hist[x]) hist[x] = j;
                    }
                }
            }

            return hist;
        }

        /// <summary>
        /// HF data weights the amplitude directly; other data first converts amp with
        /// FromDbmsVolts, then multiplies by the count.
        /// </summary>
        internal static double Energy(double amp, bool isHf, double count)
        {
            if (isHf) return amp * count;
            else return PdExpertExtensions.FromDbmsVolts(amp) * count;
        }

        /// <summary>
        /// In-place min-max scaling to the range 0 to 1. Math.Min and Math.Max return NaN when one
        /// argument is NaN, so a single NaN spoils min, max and every output value.
        /// </summary>
        protected void Normalize(double[] data)
        {
            var min = double.MaxValue;
            var max = double.MinValue;
            for (int j = 0; j < data.Length; j++)
            {
                min = Math.Min(min, data[j]);
                max = Math.Max(max, data[j]);
            }
            for (int j = 0; j < data.Length; j++)
            {
                data[j] = PDMatrix.Scale(data[j], min, max, 0, 1);
            }
        }

        /// <summary>
        /// Collects spectrum, scalar and histogram features for one matrix; GetVector is the only
        /// place they are combined.
        /// </summary>
        public class FeatureExtractorResult : IFeatureExtracrorResult
        {
            internal JalvaRel.Data.PDProcessor50100.Result Spectrum { get; set; }
            public double[] SpectrumVector { get; set; }
            /// <summary>
            /// Starts from 0, so an array with only negative values yields 0.
            /// </summary>
            private static double GetMax(double[] array)
            {
                var result = 0d;
                for (var i = 0; i < array.Length; i++)
                {
                    result = result > array[i] ? result : array[i];
                }

                return result;
            }
            /// <summary>
            /// With ratio set, it builds five ratios from Source entries 0, 4 and 8 and from the
            /// largest entry past index 8; without it, it takes the magnitude of every spectrum
            /// component. A zero divisor gives an infinite value, or NaN for 0/0.
            /// </summary>
            internal void GetSpectrumVector(bool ratio)
            {
                if (ratio)
                {
                    var array = Spectrum.Source;
                    var normalized = new double[array.Length];
                    normalized = (double[])array.Clone();
                    // Zeroing indices 0 to 8 leaves max as the largest value from index 9 on;
                    // Source needs at least nine entries.
                    for (var i = 0; i <= 8; i++)
                        normalized[i] = 0;
                    var max = GetMax(normalized);

                    SpectrumVector = new[]
                    {
                array[4] / array[0],
                array[8] / array[0],
                array[8] / array[4],

                array[8] / max,
                array[4] / max,
            };
                }
                else
                {
                    var result = new double[Spectrum.Components.Length];

                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = Spectrum.Components[i].Magnitude;
                    }


                    SpectrumVector = result;
                }

            }
            internal DistributionParameters[] Distributions { get; set; }

            internal double? AvgToMax { get; set; }
            internal double? AvgToRms { get; set; }
            internal double? Density { get; set; }


            /// <summary>
            /// Order in the vector: Density, AvgToRms, AvgToMax, spectrum values, then each
            /// histogram block. Null scalars add nothing, so the vector length depends on the
            /// extractor.
            /// </summary>
            public double[] GetVector(IFeatureExtracror extractor)
            {
                var avgToMax = AvgToMax.HasValue ? new[] { AvgToMax.Value } : new double[] { };
                var avgToRms = AvgToRms.HasValue ? new[] { AvgToRms.Value } : new double[] { };
                var density = Density.HasValue ? new[] { Density.Value } : new double[] { };



                var dists = new List<double>();
                // The count of 10 is kept when extractor is not a PDFeatureExtracror.
                var count = 10;
                var ex = extractor as PDFeatureExtracror;
                if (ex != null) count = ex.CurveCount;
                for (int i = 0; i < Distributions.Length; i++)
                {
                    // Curve is true by default, so each histogram adds count values whatever its
                    // bin count; with Curve false the raw bins are added.
                    if (Curve)
                        dists.AddRange(Distributions[i].Curve(count));
                    else
                        dists.AddRange(Distributions[i].Distrubution);

                }

                var result = density
                    .Concat(avgToRms)
                    .Concat(avgToMax)
                    .Concat(SpectrumVector)
                    .Concat(dists)
                    .ToArray();

                // Any NaN replaces the vector with zeros of the same length, which keeps the input
                // size stable for the network.
                if (result.Any(r => double.IsNaN(r))) return new double[result.Count()];


                return result;
            }

            internal bool Curve { get; set; } = true;
        }
    }
}
