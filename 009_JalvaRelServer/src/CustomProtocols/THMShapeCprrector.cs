/*
 * Corrects the shape of a temperature profile. It builds two ASqr models, one from the points
 * inside a line range and one from the points inside a curve range. GetY subtracts the gap between
 * the two models at a given distance. Both ranges must contain valid points, or construction
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using netExtensionLib.Asqr;

namespace JalvaRel.Server.CustomProtocols
{
    public class THMShapeCprrector
    {
        public readonly ASqr _asqrLine;
        public readonly ASqr _asqrCurve;
        private readonly Range _line;
        private readonly Range _curve;
        public const double NULL_TEMPERATURE = -273.15;

        public THMShapeCprrector(List<DB.DistValue> points,
            Range line,
            Range curve,
            int curvePow = 6)
        {
            _line = line;
            _curve = curve;
            var lineValues = GetData(line, points);
            var curveValues = GetData(curve, points);

            // The line model gets 2 as its last argument and the curve model gets curvePow; both
            // take their point count from the array's second dimension.
            _asqrLine = new ASqr(lineValues, lineValues.GetLength(1), 1.0, 1.0, 1.0, 2);
            _asqrCurve = new ASqr(curveValues, curveValues.GetLength(1), 1.0, 1.0, 1.0, curvePow);
        }

        public Range Curve
        {
            get { return _curve; }
        }

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps the result; NaN
        /// or infinity, for example when max equals min, returns minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var scale = minScale + ((value - min) / (max - min)) * (maxScale - minScale);
            if (double.IsNaN(scale) || double.IsInfinity(scale))
            {
                return minScale;
            }
            if (scale < minScale)
            {
                return minScale;
            }
            if (scale > maxScale)
            {
                return maxScale;
            }
            return scale;
        }

        /// <summary>
        /// Within 1500 of the curve start, the correction fades in linearly: at From + 750 the
        /// scale is 0.5, so half the model gap is subtracted. From 1500 onward the full gap
        /// applies.
        /// </summary>
        public double GetY(double x, double y)
        {
            var xx = Math.Abs(x - _curve.From);
            if (xx < 1500)
            {
                var scale = Scale(xx, 0, 1500, 0, 1);
                return y - (_asqrCurve.Fi(x) - _asqrLine.Fi(x)) * scale;
            }
            return y - (_asqrCurve.Fi(x) - _asqrLine.Fi(x));
        }

        private static double[,] GetData(Range range, List<DB.DistValue> points)
        {
            // Uses only points strictly inside the range and above NULL_TEMPERATURE; row 0 holds
            // distances and row 1 values, and no points at all throws ArgumentException.
            var temperatures = points.Where(p => range.IsFits(p.Distance) && p.Value > NULL_TEMPERATURE).ToList();
            if (temperatures.Count != 0)
            {
                var lineValues = new double[2, temperatures.Count];
                for (int i = 0; i < temperatures.Count; i++)
                {
                    lineValues[0, i] = temperatures[i].Distance;
                    lineValues[1, i] = temperatures[i].Value;
                }
                return lineValues;
            }
            else
            {
                throw new ArgumentException("No temperature values!");
            }
        }

        public class Range
        {
            public Range(double from, double to)
            {
                From = from;
                To = to;
            }

            public double From { get; set; }

            public double To { get; set; }

            public bool IsFits(double value)
            {
                // Both ends are exclusive, so a value equal to From or To does not fit.
                return value > From && value < To;
            }
        }
    }
}
