/*
 * Builds a cubic grid of precomputed delay results and finds the cells whose stored delays best
 * match a measured delay vector. Init must run first: it scales each result's location onto a grid
 * with Mx cells per side and merges results that land in the same cell. LocateActual then scores
 * each filled cell, drops cells scoring above maxerror, and returns the best cells in ascending
 * order of error. The returned items are the grid cells themselves, so each call writes its scores
 * into their Error fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TR60.Core
{
    public class LocationMapper
    {
        public LocationMapper(int size = 32)
        {
            Mx = size;
        }

        public int Mx { get; }
        /// <summary>
        /// Indexed [x, y, z]; a null cell means no result was mapped to it.
        /// </summary>
        public DelayCalculationResultItem[,,] Matrix { get; private set; }
        public DelayCalculationResult CalculationResult { get; private set; }

        public void Init(DelayCalculationResult result)
        {
            CalculationResult = result;
            Matrix = new DelayCalculationResultItem[Mx, Mx, Mx];
            foreach (var item in result.Items)
            {
                // Each coordinate is mapped from 0..max onto 0..Mx-1 and then rounded. For
                // example, locx 5 with maxx 10 and Mx 32 gives 15.5, which Math.Round takes to 16
                // by banker's rounding.
                var tx = (int)(Math.Round(Scale(item.locx, 0, result.maxx, 0, Mx - 1.0)));
                var ty = (int)(Math.Round(Scale(item.locy, 0, result.maxy, 0, Mx - 1.0)));
                var tz = (int)(Math.Round(Scale(item.locz, 0, result.maxz, 0, Mx - 1.0)));
                // The first item that lands in a cell is stored as a copy, so the averaging below
                // leaves the items of result untouched.
                if (Matrix[tx, ty, tz] == null)
                    Matrix[tx, ty, tz] = new DelayCalculationResultItem
                    {
                        locx = item.locx, locy = item.locy, locz = item.locz, Error = item.Error,
                        delay21 = item.delay21, delay31 = item.delay31, delay41 = item.delay41, delay51 = item.delay51, delay61 = item.delay61
                    };
                else
                {
                    // Each later item is averaged with the running value, so later items weigh
                    // more: delays 2, 4 and 6 give 3, then 4.5 rather than 4. Location and Error
                    // keep the first item's values.
                    Matrix[tx, ty, tz].delay21 = (float)((item.delay21 + Matrix[tx, ty, tz].delay21) / 2.0);
                    Matrix[tx, ty, tz].delay31 = (float)((item.delay31 + Matrix[tx, ty, tz].delay31) / 2.0);
                    Matrix[tx, ty, tz].delay41 = (float)((item.delay41 + Matrix[tx, ty, tz].delay41) / 2.0);
                    Matrix[tx, ty, tz].delay51 = (float)((item.delay51 + Matrix[tx, ty, tz].delay51) / 2.0);
                    Matrix[tx, ty, tz].delay61 = (float)((item.delay61 + Matrix[tx, ty, tz].delay61) / 2.0);
                }
            }
        }

        /// <summary>
        /// Mean absolute difference between the measured delays and a cell, taken over the entries
        /// that are not NaN, with index 0..4 paired with delay21..delay61. For delays {1, NaN, 3,
        /// NaN, NaN} against delay21 2 and delay41 1 the result is (1 + 2) / 2 = 1.5.
        /// </summary>
        private static double ErrorAny(float[] delays, DelayCalculationResultItem item)
        {
            int count = 0;
            double error = 0;
            for (int i = 0; i < delays.Length; i++)
            {
                if (!float.IsNaN(delays[i]))
                {
                    float val = 0;
                    switch (i)
                    {
                        case 0:
                            val = item.delay21;
                            break;
                        case 1:
                            val = item.delay31;
                            break;
                        case 2:
                            val = item.delay41;
                            break;
                        case 3:
                            val = item.delay51;
                            break;
                        case 4:
                            val = item.delay61;
                            break;
                    }
                    error += Math.Abs(delays[i] - val);
                    count++;
                }
            }
            // With every entry NaN there is nothing to compare, and MaxValue puts the cell above
            // any finite maxerror.
            if (count == 0) return double.MaxValue;

            return error / count;
        }

        private static string Key(int[] delays) => string.Join("-", delays);

        public List<DelayCalculationResultItem> Locate(float[] delays, int max = 150, double maxerror = 500)
        {
            return LocateActual(delays, max, maxerror);
        }

        /// <summary>
        /// Returns false as soon as any listed index holds NaN.
        /// </summary>
        private static bool Has(float[] delays, params int[] indexes)
        {
            foreach (var i in indexes)
                if (float.IsNaN(delays[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Matrix is read without a null check, so Init must have run first. A null delays array
        /// yields null rather than an empty list.
        /// </summary>
        public List<DelayCalculationResultItem> LocateActual(float[] delays, int max, double maxerror = 500)
        {
            if (delays == null)
            {
                return null;
            }

            var items = new List<DelayItem>();
            Func<float[], DelayCalculationResultItem, double> errorStrategy = ErrorAny;
            for (byte x = 0; x < Mx; x++)
                for (byte y = 0; y < Mx; y++)
                    for (byte z = 0; z < Mx; z++)
                        if (Matrix[x, y, z] != null)
                        {
                            var e = errorStrategy.Invoke(delays,
                                Matrix[x, y, z]);
                            if (e > maxerror) continue;
                            items.Add(new DelayItem()
                            {
                                X = x,
                                Y = y,
                                Z = z,
                                Error = e 
                            });
                        }

            var res = new List<DelayCalculationResultItem>();
            // Sorted by ascending error, so the best match comes first; the loop stops after max
            // cells.
            foreach (var item in items.OrderBy(d => d.Error))
            {
                // The score is stored on the shared cell and replaces the value set by Init or by
                // an earlier call.
                Matrix[item.X, item.Y, item.Z].Error = item.Error;
                res.Add(Matrix[item.X, item.Y, item.Z]);
                if (res.Count >= max)
                    break;
            }

            return res;
        }


        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale]. A zero-width source range,
        /// such as maxx 0, gives NaN or Infinity and falls back to minScale. Results outside the
        /// target range are clamped, so every coordinate becomes a valid index.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            // value = 0.5; min = 0; max = 1; minScale = 0; maxScale = 10.
            var res = minScale + ((value - min) / (max - min)) * (maxScale - minScale); 
            // => 0 + (0.5 - 0) / (1 - 0) * (10 - 0) => 5
            if (double.IsNaN(res) || double.IsInfinity(res)) return minScale;
            if (res < minScale) return minScale;
            if (res > maxScale) return maxScale;
            return res;
        }
    }
}
