/*
 * Geometry helpers for a rectangle that the user drags on a phase/amplitude chart. ToPoints lists
 * the four corners. Modify moves the corner nearest to a point and brings the two adjacent corners
 * with it. It then rebuilds the bounds, clamps phase to 0..360, and keeps amplitude on one side of
 * zero. GetTdrArea turns the rectangle into a TdrArea, dividing amplitudes by 1000.
 */
using JalvaRel.IO.F73;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Charts
{
    internal static class RectangleAnnotationTools
    {
        /// <summary>
        /// Corner indices are 0 (minX,minY), 1 (minX,maxY), 2 (maxX,minY) and 3 (maxX,maxY). Modify
        /// and GetPair depend on this order.
        /// </summary>
        public static DataPoint[] ToPoints(this RectangleAnnotation a)
            => new DataPoint[]
            {
            new DataPoint(a.MinimumX, a.MinimumY),
            new DataPoint(a.MinimumX, a.MaximumY),
            new DataPoint(a.MaximumX, a.MinimumY),
            new DataPoint(a.MaximumX, a.MaximumY)
            };

        public static double DistanceTo(this DataPoint p, DataPoint o)
            => Math.Sqrt(Math.Pow(p.X - o.X, 2) + Math.Pow(p.Y - o.Y, 2));

        /// <summary>
        /// Returns the distance to the nearest corner, not to the nearest edge. A point inside the
        /// rectangle still gets a positive distance.
        /// </summary>
        public static double DistanceToArea(this DataPoint point, RectangleAnnotation area)
        {
            var p = ToPoints(area);
            var r = new List<double>();
            foreach (var i in p)
                r.Add(DistanceTo(point, i));
            r.Sort();
            return r[0];
        }

        /// <summary>
        /// Finds the corners that share one coordinate with the point. True marks a corner with the
        /// same X, false a corner with the same Y. Identical corners and the diagonal corner are
        /// left out, so a zero-width or zero-height rectangle yields fewer pairs.
        /// </summary>
        static List<KeyValuePair<int, bool>> GetPair(this DataPoint point, DataPoint[] others)
        {
            var r = new List<KeyValuePair<int, bool>>();
            for (int i = 0; i < others.Length; i++)
            {
                if (point.X != others[i].X || point.Y != others[i].Y)
                {
                    if (point.X == others[i].X && point.Y != others[i].Y)
                        r.Add(new KeyValuePair<int, bool>(i, true));
                    else
                    if (point.X != others[i].X && point.Y == others[i].Y)
                        r.Add(new KeyValuePair<int, bool>(i, false));
                }
            }
            return r;
        }

        public static TdrArea GetTdrArea(this RectangleAnnotation area)
        {
            return new TdrArea()
            {
                MinAmp = area.MinimumY / 1000.0,
                MaxAmp = area.MaximumY / 1000.0,
                MinPhase = area.MinimumX,
                MaxPhase = area.MaximumX
            };
        }

        public static RectangleAnnotation Modify(this RectangleAnnotation area, DataPoint point, bool isNegative)
        {
            var a = area.ToPoints();
            // Ties keep the first corner in ToPoints order, because OrderBy is stable.
            var r = a.Select((p, i) => new { P = p, I = i, D = p.DistanceTo(point) }).OrderBy(i => i.D).First().I;
            foreach (var p in a[r].GetPair(a))
            {
                //Смещение одной координаты
                if (p.Value)
                    a[p.Key] = new DataPoint(point.X, a[p.Key].Y);
                else
                    a[p.Key] = new DataPoint(a[p.Key].X, point.Y);
            }
            // Example: bounds X 10..50, Y 0..100, point (60,120). The nearest corner is 3. Corner
            // 2 shares its X and becomes (60,0); corner 1 shares its Y and becomes (10,120). The
            // result is X 10..60, Y 0..120.
            a[r] = point;
            // Taking the min and max again lets a drag past the opposite side flip the rectangle
            // instead of leaving min above max.
            area.MinimumX = a.Select(p => p.X).Min();
            area.MaximumX = a.Select(p => p.X).Max();
            area.MinimumY = a.Select(p => p.Y).Min();
            area.MaximumY = a.Select(p => p.Y).Max();

            if (area.MinimumX < 0)        area.MinimumX = 0;
            if (area.MaximumX > 360)      area.MaximumX = 360;
            // With isNegative, both Y bounds are capped at 0; otherwise both are raised to 0. A
            // rectangle that crossed zero is therefore cut at zero.
            if (isNegative)
            {
                area.MinimumY = Math.Min(area.MinimumY, 0);
                area.MaximumY = Math.Min(area.MaximumY, 0);
            }
            else
            {
                area.MinimumY = Math.Max(area.MinimumY, 0);
                area.MaximumY = Math.Max(area.MaximumY, 0);
            }
            return area;
        }
    }
}
